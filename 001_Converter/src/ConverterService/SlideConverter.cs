/*
 * Wraps a COM slide conversion engine and a COM format checker in .NET classes. SlideConverter
 * creates a callback wrapper, a task and a converter, and registers the callback and task with the
 * converter. Its write-only properties then pass input and output descriptors to the task and
 * settings to the converter, and Start and Stop drive the conversion. FormatChecker holds one
 * format-checking COM object, configures it with the same key/value array shape and reports
 * detected formats. It maps any exception to NOT_IMPLEMENTED or false. Both classes release their
 * COM objects in finalizers with FinalReleaseComObject.
 */
namespace ConverterService
{
    using System;
    using System.Runtime.InteropServices;

    using SlideConverter2Interface.wrapper;


    /// <summary>
    /// The constructor builds all COM objects. Configure the source, destination, settings and
    /// actions through the setters, then call Start. Nothing here enforces that order.
    /// </summary>
    public class SlideConverter
    {


        /// <summary>
        /// Picks which archiving parameter SetAnnotation sends: Circle uses the circle key, and
        /// every other value uses the polygon key.
        /// </summary>
        public enum AnnotationType
        {
            Polygon,
            Circle
        };

        private SlideConverter2 m_Converter;
        private SlideConverter2Task m_Task;

        /// <summary>
        /// Holds the delegates assigned through the Action properties. Once registered with
        /// CallbackAdd, the engine reports progress, messages and results through it.
        /// </summary>
        private SlideConverter2CallbackWrapper m_Callback;

        public SlideConverter()
        {
            // Create's bool result is discarded, so a failed construction shows up later. Start
            // and Stop return false, and the descriptor setters throw.
            this.Create();
        }

        /// <summary>
        /// Runs Destroy on the finalizer thread at a time the GC chooses. Calling Reset releases
        /// and rebuilds the COM objects on demand instead.
        /// </summary>
        ~SlideConverter()
        {
            this.Destroy();
        }

        /// <summary>
        /// Builds the callback and task first, so both exist before the converter is created and
        /// they are registered. If a step throws, objects made before it stay assigned and false is
        /// returned.
        /// </summary>
        private bool Create()
        {
            try
            {
                m_Callback = new SlideConverter2CallbackWrapper();
                m_Task = new SlideConverter2TaskClass();

                m_Converter = new SlideConverter2Class();
                m_Converter.CallbackAdd(m_Callback);
                m_Converter.TaskAdd(m_Task);

            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The callback wrapper is only dropped, not released through Marshal. The task is released
        /// before the converter that holds it. FinalReleaseComObject drops the runtime wrapper's
        /// reference count to zero, so the fields are nulled to stop any further use of the
        /// released objects.
        /// </summary>
        private bool Destroy()
        {
            try
            {
                m_Callback = null;

                if (m_Task != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_Task);
                    m_Task = null;
                }

                if (m_Converter != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_Converter);
                    m_Converter = null;
                }

            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses short-circuit evaluation: if Destroy fails, Create is not attempted. After a
        /// successful Reset, the new callback and converter hold no actions, descriptors or
        /// settings, so all of them must be set again.
        /// </summary>
        public bool Reset()
        {
            return Destroy() && Create();
        }

        /// <summary>
        /// Wraps the value in a one-element array and tags it as an object descriptor.
        /// InputSlidePath does the same with a string and the path format.
        /// </summary>
        public object InputSlide
        {
            set
            {
                object[] slide_descr = { value };
                // The count of descriptors reported back by SourceSet is received but never read.
                object num_out_descr;

                m_Task.SourceSet(SCT_SOURCE_DESC_FORMAT.SCT_SOURCE_DESC_FORMAT_OBJECT, slide_descr, out num_out_descr);
            }
        }
        public string InputSlidePath
        {
            set
            {
                string[] slide_descr = { value };
                object num_out_descr;

                m_Task.SourceSet(SCT_SOURCE_DESC_FORMAT.SCT_SOURCE_DESC_FORMAT_PATH, slide_descr, out num_out_descr);
            }
        }

        /// <summary>
        /// Mirrors InputSlide for the destination, using the task's DestinationSet with the object
        /// format.
        /// </summary>
        public object OutputSlide
        {
            set
            {
                object[] output_descr = { value };
                object num_out_descr;

                m_Task.DestinationSet(SCT_DESTINATION_DESC_FORMAT.SCT_DESTINATION_DESC_FORMAT_OBJECT, output_descr, out num_out_descr);
            }
        }
        public string OutputSlidePath
        {
            set
            {
                string[] output_descr = { value };
                object num_out_descr;

                m_Task.DestinationSet(SCT_DESTINATION_DESC_FORMAT.SCT_DESTINATION_DESC_FORMAT_PATH, output_descr, out num_out_descr);
            }
        }

        /// <summary>
        /// Forwards straight to the current callback wrapper. Reset replaces that wrapper, so
        /// actions set before a Reset are not carried over.
        /// </summary>
        public System.Action<double> ProgressAction
        {
            set { m_Callback.ProgressAction = value; }
        }
        public System.Action<double, string> MessageAction
        {
            set { m_Callback.MessageAction = value; }
        }
        public System.Action ConversionSuccessfulAction
        {
            set { m_Callback.ConversionSuccessfulAction = value; }
        }
        public System.Action ConversionStoppedAction
        {
            set { m_Callback.ConversionStoppedAction = value; }
        }
        public System.Action<PROC_RESULT_SEVERITY, long> ConversionResultAction
        {
            set { m_Callback.ConversionResultAction = value; }
        }

        /// <summary>
        /// The SlideFormat enum value is boxed and sent as is; no numeric conversion is done here.
        /// </summary>
        public SlideFormat InputSlideFormat
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_INPUT_SLIDE_FILE_FORMAT_PARAM, value); }
        }

        public SlideFormat OutputSlideFormat
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_OUTPUT_SLIDE_FILE_FORMAT_PARAM, value); }
        }

        /// <summary>
        /// Boolean options are sent to the engine as the integers 1 or 0. Like every property
        /// setter here, the bool returned by SetParameter is dropped, so a rejected setting goes
        /// unnoticed.
        /// </summary>
        public bool SlideTransferOnly
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_SLIDE_TRANSFER_ONLY_PARAM, value ? 1 : 0); }
        }
        public bool ArchiveAnnotations
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_ARCHIVE_ANNOTATIONS_PARAM, value ? 1 : 0); }
        }
        public bool ExportAnnotationMetadata
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_EXPORT_ANNOTATION_METADATA_PARAM, value ? 1 : 0); }
        }
        public bool UseEnhancedColors
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_USE_ENHANCED_COLORS, value ? 1 : 0); }
        }

        public bool MultiThreadedProcessing
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_MULTIPROCESSING_PARAM, value ? 1 : 0); }
        }
        /// <summary>
        /// Integer options are passed unchanged. No range check is done here, so any limits are
        /// left to the engine.
        /// </summary>
        public int MaxNumberOfThreads
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_MAX_NUMBER_OF_WORKING_THREADS, value); }
        }
        public int NumberOfWorkingThreads
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_NUMBER_OF_WORKING_THREADS, value); }
        }
        public int ThreadPriority
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_THREAD_PRIORITY, value); }
        }

        /// <summary>
        /// Doubles are boxed as double, so the engine receives a floating-point value rather than
        /// an integer.
        /// </summary>
        public double ResolutionX
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_RESOLUTION_X_SET, value); }
        }
        public double ResolutionY
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_RESOLUTION_Y_SET, value); }
        }

        public int OutputCompressionType
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_OUTPUT_COMPRESSION_TYPE_PARAM, value); }
        }
        public int OutputCompressionFactor
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_OUTPUT_COMPRESSION_FACTOR_PARAM, value); }
        }

        public int TiffType
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_TIFF_DATA_GROUP_TYPE_PARAM, value); }
        }
        public int TiledTiffOutputCompressionMode
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_TILED_TIFF_OUTPUT_COMPRESSION_MODE_PARAM, value); }
        }
        public int TiledTiffSelectedZoomLevel
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_TILED_TIFF_SELECTED_ZOOM_LEVEL_PARAM, value); }
        }
        public bool TiledTiffWriteRGBTiles
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_TILED_TIFF_WRITE_RGB_TILES_PARAM, value ? 1 : 0); }
        }
        public bool TiledTiffUseZeroBasedIndexInNames
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_TILED_TIFF_USE_ZERO_BASED_INDEX_IN_NAMES_PARAM, value ? 1 : 0); }
        }
        public bool AlwaysJpegInMrxsOutput
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_ALWAYS_JPEG_IN_MRXS_OUTPUT_PARAM, value ? 1 : 0); }
        }
        public bool AnonymizeSlide
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_ANONYMIZE_SLIDE, value ? 1 : 0); }
        }

        public int ThumbnailImage
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_THUMBNAIL_IMAGE_PARAM, value); }
        }
        public bool ThumbnailImageFillClientArea
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_THUMBNAIL_IMAGE_FILL_SHAPE_PARAM, value ? 1 : 0); }
        }

        public double Brightness
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_BRIGHTNESS_PARAM, value); }
        }
        public double Contrast
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_CONTRAST_PARAM, value); }
        }
        public double Gamma
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_GAMMA_PARAM, value); }
        }

        public int Rotation
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_ROTATION_PARAM, value); }
        }

        public bool GenerateMRXSFile
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_GENERATE_MRXS_FILE, value ? 1 : 0); }
        }

        public int OutputTileWidth
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_OUTPUT_TILE_WIDTH_PARAM, value); }
        }
        public int OutputTileHeight
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_OUTPUT_TILE_HEIGHT_PARAM, value); }
        }

        public int DicomMaxAllowedOpticalPathReferencesPerFrameNumber
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_MAX_ALLOWED_OPTICAL_PATH_REFERENCES_PER_FRAME_NUMBER, value); }
        }
        public int DicomMaxFrameNumberPerConcatenationInstance
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_MAX_FRAME_NUMBER_PER_CONCATENATION_INSTANCE, value); }
        }
        public bool DicomUseBasicOffsetTable
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_USE_BASIC_OFFSET_TABLE_AS_ENCAPSULATION_DIMENSION, value ? 1 : 0); }
        }
        public int DicomUTCBiasInMinutes
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_UTC_BIAS_IN_MINUTES, value); }
        }
        public int DicomPixelSizeAccuracyInDecimalDigits
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_PIXEL_SIZE_ACCURACY_IN_DECIMAL_DIGITS, value); }
        }
        public int DicomXYOffsetAccuracyInDecimalDigits
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_XY_OFFSET_ACCURACY_IN_DECIMAL_DIGITS, value); }
        }
        public int DicomZOffsetAccuracyInDecimalDigits
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_Z_OFFSET_ACCURACY_IN_DECIMAL_DIGITS, value); }
        }
        public bool DicomPlanePositionIsShared
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_PLANE_POSITION_IS_SHARED, value ? 1 : 0); }
        }
        public bool DicomOpticalPathIdentificationIsShared
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_OPTICAL_PATH_IDENTIFICATION_IS_SHARED, value ? 1 : 0); }
        }
        public int DicomTilePoolSize
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_TILE_POOL_SIZE, value); }
        }
        public int DicomIsMergedChannels
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_IS_MERGED_CHANNELS, value); }
        }
        public int DicomTileOrder
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_TILE_ORDER, value); }
        }
        public int DicomIsStandardLocalizer
        {
            set { SetParameter(TDH_CONVERT_PARAMETERS.ID_DICOM_IS_STANDARD_LOCALIZER, value); }
        }

        /// <summary>
        /// Builds the settings array the engine expects: row 0 holds the keys and row 1 the values,
        /// one column per setting. Here there is exactly one column. For example,
        /// ArchiveAnnotations = true sends {{ID_ARCHIVE_ANNOTATIONS_PARAM},{1}}. Any exception from
        /// the converter, including a null converter, yields false.
        /// </summary>
        public bool SetParameter(TDH_CONVERT_PARAMETERS eParam, object oValue)
        {
            object[,] settings = new object[2, 1];
            settings[0, 0] = eParam;
            settings[1, 0] = oValue;

            try
            {
                m_Converter.SetSettings(settings);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nests a 2x3 key/value array inside the usual 2x1 settings array. Keys 0, 1 and 2 pair
        /// with the name, the GUID and the coordinates. The name and GUID are each wrapped in a
        /// one-element string array, while the coordinate array is passed as given.
        /// </summary>
        public bool SetAnnotation(AnnotationType eAnnotationType, string strAnnotationName, string strAnnotationGUID, Int64[] aAnnotationCoords)
        {
            string[] aAnnotationName = { strAnnotationName };
            string[] aAnnotationGUID = { strAnnotationGUID };

            object[,] annotation = new object[2, 3];
            annotation[0, 0] = 0;
            annotation[1, 0] = aAnnotationName;
            annotation[0, 1] = 1;
            annotation[1, 1] = aAnnotationGUID;
            annotation[0, 2] = 2;
            annotation[1, 2] = aAnnotationCoords;

            object[,] settings = new object[2, 1];
            // A Circle annotation goes under the circle archiving key; a Polygon, or any other
            // value, goes under the polygon key.
            settings[0, 0] = (eAnnotationType == AnnotationType.Circle ? TDH_CONVERT_PARAMETERS.ID_CIRCLE_ANNOTATION_ARCHIVING_STORAGE_DATA : TDH_CONVERT_PARAMETERS.ID_POLYGON_ANNOTATION_ARCHIVING_STORAGE_DATA);
            settings[1, 0] = annotation;

            try
            {
                m_Converter.SetSettings(settings);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Any exception from the engine, including one caused by a null converter after a failed
        /// Create, becomes false. Progress and outcome come through the callback actions, not
        /// through this return value.
        /// </summary>
        public bool Start()
        {
            try
            {
                m_Converter.Start();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors Start: any exception raised by the engine's Stop becomes false.
        /// </summary>
        public bool Stop()
        {
            try
            {
                m_Converter.Stop();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

    }

    public class FormatChecker
    {
        private DirectoryInfoTDH m_FormatChecker;

        /// <summary>
        /// If the COM object cannot be created, the field stays null. Each later method then hits
        /// an exception inside its try and returns its fallback value.
        /// </summary>
        public FormatChecker()
        {
            try
            {
                m_FormatChecker = new DirectoryInfoTDHClass();
            }
            catch (System.Exception)
            {
                m_FormatChecker = null;
            }
        }

        /// <summary>
        /// Exceptions are swallowed because an exception escaping a finalizer would end the
        /// process.
        /// </summary>
        ~FormatChecker()
        {
            try
            {
                if (m_FormatChecker != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_FormatChecker);
                    m_FormatChecker = null;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// The engine's TDH_FILE_FORMAT result is cast to SlideFormat, whose values it shares.
        /// NOT_IMPLEMENTED is returned for any exception, including a null checker.
        /// </summary>
        public SlideFormat GetSlideFormat(string strFullPath)
        {
            TDH_FILE_FORMAT eSlideFormat;

            try
            {
                m_FormatChecker.CheckFileFormat(strFullPath, out eSlideFormat);
                return (SlideFormat)eSlideFormat;
            }
            catch (System.Exception)
            {
                return SlideFormat.NOT_IMPLEMENTED;
            }
        }

        /// <summary>
        /// Works like GetSlideFormat but asks CheckTiffFormat, with the same cast and the same
        /// NOT_IMPLEMENTED fallback.
        /// </summary>
        public SlideFormat GetTiffFormat(string strFullPath)
        {
            TDH_FILE_FORMAT eSlideFormat;

            try
            {
                m_FormatChecker.CheckTiffFormat(strFullPath, out eSlideFormat);
                return (SlideFormat)eSlideFormat;
            }
            catch (System.Exception)
            {
                return SlideFormat.NOT_IMPLEMENTED;
            }
        }

        /// <summary>
        /// Sends the flag as 1 or 0 in the same 2x1 key/value shape SetParameter uses, but through
        /// the checker's SetMetadata. It returns false on any exception.
        /// </summary>
        public bool FastFormatChecking(bool bEnable)
        {
            object[,] settings = new object[2, 1];
            settings[0, 0] = TDH_CONVERT_PARAMETERS.ID_FORMAT_CHECKING_ONLY_ONE_FORMAT_PARAM;
            settings[1, 0] = bEnable ? 1 : 0;

            try
            {
                m_FormatChecker.SetMetadata(settings);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the boxed SlideFormat under the format-focus key in the same 2x1 shape. It returns
        /// false on any exception.
        /// </summary>
        public bool FormatCheckFocus(SlideFormat format)
        {
            object[,] settings = new object[2, 1];
            settings[0, 0] = TDH_CONVERT_PARAMETERS.ID_FORMAT_CHECKING_FORMAT_FOCUS_PARAM;
            settings[1, 0] = format;

            try
            {
                m_FormatChecker.SetMetadata(settings);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the checker's metadata array and looks only at column 0. If that key is the
        /// small-image key, a nonzero value means true. For example,
        /// {{ID_SMALL_IMAGE_QXP_PARAM},{1}} gives true and a value of 0 gives false. Any other key
        /// in column 0, or any exception, such as a failed cast, an empty array or a null checker,
        /// gives false.
        /// </summary>
        public bool IsImageSmall()
        {
            bool fIsImageSmall = false;

            try
            {
                object[,] metadata;

                metadata = (object[,])m_FormatChecker.GetMetadata();

                if ((TDH_CONVERT_PARAMETERS)metadata[0, 0] == TDH_CONVERT_PARAMETERS.ID_SMALL_IMAGE_QXP_PARAM)
                    fIsImageSmall = ((int)metadata[1, 0] != 0);
            }
            catch (System.Exception)
            {
                fIsImageSmall = false;
            }

            return fIsImageSmall;
        }
    }
}
