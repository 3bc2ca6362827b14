/*
 * Collects one XML record per conversion command in an in-memory document whose root is a
 * Conversion element, and writes it to a per-day file in the configured log folder. Instance
 * creates the document on first use and remembers today's file name. AddConversionLog appends a
 * Log element built from a Command, and Save writes the document to disk. Load replaces the
 * document with today's file if one exists, and UpdateLogFolder deletes dated log files older than
 * a given number of days. The instance, the document and the last-saved file name are static, so
 * all callers share one log, and nothing reaches disk until Save is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Converter.Properties;

namespace Converter
{
    /// <summary>
    /// Singleton class implementing conversion log
    /// </summary>
    public sealed class ConversionLog
    {
        /// <summary>
        /// Element and attribute names written into each Log record; renaming one makes new files
        /// differ in layout from those already on disk.
        /// </summary>
        private const string CONVERSION = "Conversion";
        private const string LOG = "Log";
        private const string STATUS = "Status";
        private const string INPUT = "Input";
        private const string OUTPUT = "Output";
        private const string INPUT_FORMAT = "InputFormat";
        private const string OUTPUT_FORMAT = "OutputFormat";
        private const string PROPERTIES = "Properties";
        private const string TIFF_COMPRESSION = "TiffCompression";
        private const string CHANGE_COMPRESSION = "ChangeCompression";
        private const string COMPRESSION_TYPE = "CompressionType";
        private const string COMPRESSION_RATE = "CompressionRate";
        private const string TIFF_TYPE = "TiffType";
        private const string TIFF_ZERO_BASED_INDEX = "TiffZeroBasedIndex";
        private const string HAMAMATSU_COLOR = "HamamatsuColor";
        private const string BRIGHTNESS = "Brightness";
        private const string CONTRAST = "Contrast";
        private const string GAMMA = "Gamma";
        private const string DICOM = "Dicom";
        private const string DICOM_MAX_FRAME_NUMBER = "max-frame-number";
        private const string DICOM_OPTICAL_PATH_PER_FRAME = "optical-path-per-frame";
        private const string DICOM_BASIC_OFFSET_TABLE = "basic-offset-table";
        private const string DICOM_UTC_BIAS = "utc-bias";
        private const string DICOM_PIXEL_SIZE_ACCURACY = "pixel-size-accuracy";
        private const string DICOM_XY_ACCURACY = "xy-accuracy";
        private const string DICOM_DEPTH_ACCURACY = "depth-accuracy";
        private const string DICOM_PLANE_POSITION_SHARED = "plane-pos-shared";
        private const string DICOM_OPTICAL_REFERENCE_SHARED = "optical-ref-shared";
        private const string DICOM_TILE_POOL_SIZE = "tile-pool-size";
        private const string IMAGE_RESOLUTION = "ImageResolution";
        private const string IMAGE_RESOLUTION_X = "X";
        private const string IMAGE_RESOLUTION_Y = "Y";
        private const string OTHER = "Other";
        private const string TRANSFER_ONLY = "TransferOnly";
        private const string DELETE_INPUT = "DeleteInput";
        private const string ANONYMIZE_SLIDE = "AnonymizeSlide";
        private const string ROTATE = "Rotate";
        private const string FORCE_JPEG_OUTPUT = "ForceJpegOutput";
        private const string CONVERSION_START = "ConversionStart";
        private const string CONVERSION_END = "ConversionEnd";
        private const string CONVERSION_DURATION = "ConversionDuration";
        private const string ERROR_MESSAGE = "ErrorMessage";
        private const string LOG_MESSAGES = "LogMessages";
        private const string MESSAGE = "Message";
        /// <summary>
        /// Created lazily by Instance, together with ms_Document.
        /// </summary>
        private static ConversionLog ms_Instance;
        /// <summary>
        /// The shared log tree: AddConversionLog appends to it, while Load and a date change
        /// replace it.
        /// </summary>
        private static XDocument ms_Document;
        /// <summary>
        /// Full path of the file the document belongs to. It is set to today's name when Instance
        /// first runs, and after that to the path of the last successful Save; AddConversionLog
        /// compares its file name part with today's to detect a date change.
        /// </summary>
        private static string ms_strLastFileName;

        /// <summary>
        /// Constructor accessible inside the class. It is necessary because it is a singleton class.
        /// </summary>
        private ConversionLog()
        {
        }

        /// <summary>
        /// Singleton instance property to get the unique instance of the class.
        /// </summary>
        public static ConversionLog Instance
        {
            get
            {
                // First access builds the instance and an empty document holding only the
                // Conversion root, so AddConversionLog finds that root even if Load is never
                // called.
                if (ms_Instance == null)
                {
                    ms_Instance = new ConversionLog();
                    ms_Document = new XDocument();
                    ms_Document.Add(new XElement(CONVERSION));
                    ms_strLastFileName = FileName;
                }

                return ms_Instance;
            }
        }

        /// <summary>
        /// It returns file name for log which is independent from the path and depends on date.
        /// </summary>
        public static string FileName
        {
            get
            {
                // Uses the local date, so the name changes at local midnight. The name is
                // converter_log_ followed by eight digits (four for the year, two for the month,
                // two for the day) and .xml, the same pattern UpdateLogFolder parses.
                return Path.Combine(
                    Settings.Default.Logfolder, 
                    "converter_log_" + DateTime.Now.ToString("yyyyMMdd") + ".xml"); 
            }
        }

        /// <summary>
        /// It saves log file to hard disk. The file name is generated based on the date of the log entries and the Logfolder setting.
        /// </summary>
        public void Save()
        {
            // Writes to the file for the current date and discards the success flag returned by
            // the private overload.
            Save(FileName);
        }

        /// <summary>
        /// It saves log file to hard disk. The file name is provided as a parameter in this case.
        /// </summary>
        /// <returns>True, if the log file is successfully saved, false, if there is some error at saving.</returns>
        private bool Save(string strFullPath)
        {
            string strFile = strFullPath;

            // An existing file is not overwritten in place. The document goes to a .new file
            // first, then File.Replace moves it over the target while keeping the previous content
            // as .bak, which is then deleted; if writing the .new file fails, the old log stays
            // intact.
            if (File.Exists(strFile))
            {
                string strUploadFile = strFile + ".new";
                string strBackupFile = strFile + ".bak";

                ms_Document.Save(strUploadFile);

                if (File.Exists(strUploadFile))
                {
                    File.Replace(strUploadFile, strFile, strBackupFile);
                    if (File.Exists(strBackupFile))
                        File.Delete(strBackupFile);
                }
            }
            else
            {
                string strFolder = Path.GetDirectoryName(strFile);
                // Only a missing folder is created, and a failure there returns false; exceptions
                // from writing the document itself are not caught in this method.
                if (!Directory.Exists(strFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(strFolder);
                    }
                    catch
                    {
                        return false;
                    }
                }
                ms_Document.Save(strFile);
            }

            // Reached only after a write, so AddConversionLog's date check compares against the
            // path actually written last.
            ms_strLastFileName = strFile;

            return true;
        }

        /// <summary>
        /// It loads log file from hard disk.
        /// </summary>
        /// <returns>True, if the log file exists, false if the log file doesn't exist.</returns>
        public bool Load()
        {
            // If there is no log for the actual date
            if (!File.Exists(FileName))
            {
                // Returns false when no file exists for the current date, leaving the in-memory
                // document unchanged.
                return false;
            }

            try
                {
                    // Replaces the whole in-memory document with the file's content, so any
                    // records added since the last Save are dropped. An unreadable file returns
                    // false and keeps the current document.
                    ms_Document = XDocument.Load(FileName);
                }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add the log message to log file.
        /// </summary>
        public bool AddConversionLog(Command c)
        {
            // If there is no command, log doesn't have to be done
            if (c == null)
            {
                // A null command adds nothing and reports false.
                return false;
            }

            //new file must be created if date changed.
            if (Path.GetFileName(FileName) != Path.GetFileName(ms_strLastFileName))
            {
                // When the date has moved on since the last save, the accumulated records are
                // written to the previous file name. A fresh document with an empty Conversion
                // root is then started for the records that follow; the success flag of that save
                // is ignored.
                Save(ms_strLastFileName);
                ms_Document = new XDocument();
                ms_Document.Add(new XElement(CONVERSION));
            }

            // Get Conversion node.
            XElement conversion = ms_Document.Element(CONVERSION);
            // The root can be missing only if a loaded file has a different root element, and then
            // nothing is added.
            if (conversion == null)
            {
                return false;
            }

            // Creating new Log node
            XElement log = new XElement(LOG);
            // Status, input path and output file are attributes of the Log element, as is the
            // error message added later; formats, settings, times and messages are child elements.
            log.Add(new XAttribute(STATUS, c.Status.ToString()));
            log.Add(new XAttribute(INPUT, c.InputSlide.path));
            log.Add(new XAttribute(OUTPUT, c.OutputFile));
            log.Add(new XElement(INPUT_FORMAT, c.InputFormat.ToString()));
            log.Add(new XElement(OUTPUT_FORMAT, c.OutputFormat.ToString()));

            XElement properties = new XElement(PROPERTIES);

            // TIFF compression if needed
            if (c.OutputFormat == ConverterService.SlideFormat.ROCHE
                || c.OutputFormat == ConverterService.SlideFormat.SVS
                || c.OutputFormat == ConverterService.SlideFormat.TIFF)
            {
                // Compression settings are recorded only for the three TIFF-based output formats;
                // other outputs get no TiffCompression element at all.
                XElement tiffCompression = new XElement(TIFF_COMPRESSION);
                tiffCompression.Add(new XElement(CHANGE_COMPRESSION, c.swTiffCompressionChange.ToString()));
                tiffCompression.Add(new XElement(COMPRESSION_TYPE, c.swTiffCompressionType.ToString()));
                tiffCompression.Add(new XElement(COMPRESSION_RATE, c.swTiffCompressionRate.ToString()));
                properties.Add(tiffCompression);
            }

            // Tiff type and zero based index if output tiff
            if (c.OutputFormat == ConverterService.SlideFormat.TIFF)
            {
                // Plain TIFF output also records the TIFF type and the zero-based index switch.
                properties.Add(new XElement(TIFF_TYPE, c.swTiffType.ToString()));
                properties.Add(new XElement(TIFF_ZERO_BASED_INDEX, c.swTiffZeroBasedIndex.ToString()));
            }

            // Ndpi color changes if needed
            if (c.InputFormat == ConverterService.SlideFormat.NDPI)
            {
                // Brightness, contrast and gamma depend on the input, so they are logged whenever
                // the input is NDPI, whatever the output format.
                XElement ndpiColor = new XElement(HAMAMATSU_COLOR);
                ndpiColor.Add(new XElement(BRIGHTNESS, c.swHamaBrightness.ToString()));
                ndpiColor.Add(new XElement(CONTRAST, c.swHamaContrast.ToString()));
                ndpiColor.Add(new XElement(GAMMA, c.swHamaGamma.ToString()));
                properties.Add(ndpiColor);
            }

            // Dicom conversion settings
            if (c.OutputFormat == ConverterService.SlideFormat.DICOM)
            {
                // All DICOM writer switches are logged together, and only for DICOM output.
                XElement dicom = new XElement(DICOM);
                dicom.Add(new XElement(DICOM_MAX_FRAME_NUMBER, c.swDicomMaxFrame.ToString()));
                dicom.Add(new XElement(DICOM_OPTICAL_PATH_PER_FRAME, c.swDicomOpticalPath.ToString()));
                dicom.Add(new XElement(DICOM_BASIC_OFFSET_TABLE, c.swDicomBasicOffset.ToString()));
                dicom.Add(new XElement(DICOM_UTC_BIAS, c.swDicomUtcBias.ToString()));
                dicom.Add(new XElement(DICOM_PIXEL_SIZE_ACCURACY, c.swDicomPixelAcc.ToString()));
                dicom.Add(new XElement(DICOM_XY_ACCURACY, c.swDicomXYAcc.ToString()));
                dicom.Add(new XElement(DICOM_DEPTH_ACCURACY, c.swDicomDepthAcc.ToString()));
                dicom.Add(new XElement(DICOM_PLANE_POSITION_SHARED, c.swDicomPlanePos.ToString()));
                dicom.Add(new XElement(DICOM_OPTICAL_REFERENCE_SHARED, c.swDicomOpticalRef.ToString()));
                dicom.Add(new XElement(DICOM_TILE_POOL_SIZE, c.swDicomTilePool.ToString()));
                properties.Add(dicom);
            }

            // Image resolution
            if (c.InputFormat == ConverterService.SlideFormat.JPG || c.InputFormat == ConverterService.SlideFormat.TIFF)
            {
                // X and Y resolution are logged only for JPG or plain TIFF input.
                XElement resolution = new XElement(IMAGE_RESOLUTION);
                resolution.Add(new XElement(IMAGE_RESOLUTION_X, c.swXResolution.ToString()));
                resolution.Add(new XElement(IMAGE_RESOLUTION_Y, c.swYResolution.ToString()));
                properties.Add(resolution);
            }

            // Other conversion settings
            XElement other = new XElement(OTHER);
            // The Other section is written for every command with the transfer-only, delete-input
            // and anonymize switches; the next two entries depend on the formats.
            other.Add(new XElement(TRANSFER_ONLY, c.swTransferOnly.ToString()));
            other.Add(new XElement(DELETE_INPUT, c.swDeleteInput.ToString()));
            other.Add(new XElement(ANONYMIZE_SLIDE, c.swAnonymizeSlide.ToString()));
            if (c.InputFormat == ConverterService.SlideFormat.SVS || c.InputFormat == ConverterService.SlideFormat.NDPI)
            {
                // Rotation is logged only for SVS or NDPI input.
                other.Add(new XElement(ROTATE, c.swRotate.ToString()));
            }
            if (c.InputFormat == ConverterService.SlideFormat.MRXS || c.OutputFormat == ConverterService.SlideFormat.MRXS)
            {
                // The forced-JPEG switch is logged when MRXS is on either side of the conversion.
                other.Add(new XElement(FORCE_JPEG_OUTPUT, c.swAlwaysJpegInMrxsOutput.ToString()));
            }
            properties.Add(other);
            log.Add(properties);

            // Conversion times
            log.Add(new XElement(CONVERSION_START, c.conversionStart.ToString()));
            log.Add(new XElement(CONVERSION_END, c.conversionEnd.ToString()));
            TimeSpan conversionTime = c.conversionEnd - c.conversionStart;
            // Duration is the end time minus the start time, rounded to two decimals and given a
            // unit suffix; for example 83.456 seconds becomes "83.46 sec". A start later than the
            // end yields a negative number.
            log.Add(new XElement(CONVERSION_DURATION, Math.Round(conversionTime.TotalSeconds, 2) + " sec"));

            // Error message from command log if needed
            if (c.errormessage != null && c.errormessage != String.Empty)
            {
                // A null or empty error message adds no attribute.
                log.Add(new XAttribute(ERROR_MESSAGE, c.errormessage));
            }

            // Logs if needed
            if (c.convertlog.Count != 0)
            {
                // The LogMessages element appears only when there is at least one message, with
                // each string becoming one Message element in list order.
                XElement logs = new XElement(LOG_MESSAGES);
                foreach (string l in c.convertlog)
                {
                    logs.Add(new XElement(MESSAGE, l));
                }
                log.Add(logs);
            }

            // The record is only added to the in-memory document; a later Save writes it to disk.
            conversion.Add(log);

            return true;
        }

        public bool UpdateLogFolder(string strLogFolder, int nMaxAgeOfLogFilesInDays)
        {
            // A missing folder or a non-positive age limit deletes nothing and returns false.
            if ((!Directory.Exists(strLogFolder)) || (nMaxAgeOfLogFilesInDays <= 0))
            {
                return false;
            }

            DirectoryInfo di = new DirectoryInfo(strLogFolder);
            FileInfo[] fiList = di.GetFiles("*.xml");
            foreach (FileInfo fi in fiList)
            {
                // Splitting on a pattern with capturing groups returns the captured parts between
                // an empty string before and after the match. After the empty strings are filtered
                // out, a matching name yields the prefix, the eight digits and the extension,
                // while a name that does not match comes back whole as a single element.
                string[] strParams =
                Regex.Split(fi.Name, @"^(converter_log_)([0-9]{8})(.xml)$")
                    .Where(x => x.Length > 0).ToArray();

                // More than one part means the name matched, and index 1 holds the eight date
                // digits.
                if (strParams.Length > 1)
                {
                    // The same technique splits the digits into a four-digit year, two-digit month
                    // and two-digit day, so the three Parse calls below only ever see digits.
                    string[] strDate = Regex.Split(strParams[1], @"^([0-9]{4})([0-9]{2})([0-9]{2})$")
                    .Where(x => x.Length > 0).ToArray();

                    int nYear = int.Parse(strDate[0]);
                    int nMonth = int.Parse(strDate[1]);
                    int nDay = int.Parse(strDate[2]);

                    // This is a coarse range check on month and day. Combinations that still do
                    // not exist, such as day 31 of a 30-day month or year zero, make the DateTime
                    // constructor throw, and that file is skipped.
                    if ((nMonth >= 1) && (nMonth <= 12) && (nDay >= 1) && (nDay <= 31))
                    {
                        DateTime dateOfLogFile;
                        try
                        {
                            dateOfLogFile = new DateTime(nYear, nMonth, nDay);
                        }
                        catch
                        {
                            continue;
                        }

                        // The file's date counts from midnight. With a limit of 30, a file dated
                        // exactly 30 days ago is already 30 days plus today's elapsed time old, so
                        // it is deleted unless the check runs exactly at midnight.
                        if ((DateTime.Now - dateOfLogFile).TotalDays > nMaxAgeOfLogFilesInDays)
                        {
                            File.Delete(Path.Combine(strLogFolder, fi.Name));
                        }
                    }
                }
            }

            // Returns true once the scan finishes, whether or not any file was deleted; an
            // exception from File.Delete is not caught.
            return true;
        }
    }
}
