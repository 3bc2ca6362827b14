/*
 * Keeps an XML record of a conversion queue: one shared XDocument whose "queue" root holds an
 * "item" element per Command, with the command's settings as attributes and its status as the
 * element text. Load reads Queue.xml, rebuilds each Command and hands it to a callback, storing
 * the source element on the command as QueueNode. BuildXMLNode writes a Command into an element,
 * the update methods patch status, error text or the delete flag in place, and RemoveXMLItem drops
 * items by id. None of these touch the disk; a caller must call Save afterwards to persist
 * changes.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using ConverterService;

namespace Converter
{
    /// <summary>
    /// Singleton wrapper around a static XDocument. All instance members read and write the same
    /// static fields, so every caller shares one queue document.
    /// </summary>
    public sealed class QueueDocument
    {
        /// <summary>
        /// Written as the "version" attribute of a newly created queue root. Load does not read or
        /// compare this attribute.
        /// </summary>
        public static string CurrentVersion
        {
            get { return "1.0"; }
        }
        ///////////////////////////////////////////
        // Construction

        private QueueDocument()
        {
        }

        /// <summary>
        /// Lazily creates the single instance on first access. It also seeds the shared document so
        /// that later calls find a "queue" root even if no file has been loaded.
        /// </summary>
        public static QueueDocument Instance
        {
            get
            {
                // The document is created only together with the instance, so it exists from the
                // first access onward until Load or the Document setter replaces it.
                if (ms_Instance == null)
                {
                    ms_Instance = new QueueDocument();
                    // The starting document is <queue version="1.0"/> with no items; RemoveXMLItem
                    // relies on this root existing.
                    ms_Document = new XDocument();
                    XElement queue = new XElement("queue");
                    queue.Add(new XAttribute("version", CurrentVersion));
                    ms_Document.Add(queue);
                }
                return ms_Instance;
            }
        }

        /// <summary>
        /// Gives direct access to the shared document; assigning here replaces it for every user of
        /// Instance, and the setter does not check for a "queue" root.
        /// </summary>
        public XDocument Document
        {
            get { return ms_Document; }
            set { ms_Document = value; }
        }

        /// <summary>
        /// Recomputed on every read, so each use in Load and Save repeats the folder check. Reading
        /// it can also create the folder.
        /// </summary>
        public static string FileName
        {
            get
            {
                // Get the path
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The per-user application data folder is combined with the value from App.getOEM
                // and then with "Converter", giving the folder that holds Queue.xml.
                string appFolder = Path.Combine(appDataFolder, App.getOEM());
                string path = Path.Combine(appFolder, "Converter");

                // If the folder doesn't exist, then create it
                if (!Directory.Exists(path))
                {
                    // Creating the folder here is a side effect of merely reading the path. Any
                    // failure to create it is not caught and reaches whoever read FileName.
                    Directory.CreateDirectory(path);
                }

                // Only the path is returned; this getter does not check whether the file exists.
                return Path.Combine(path, "Queue.xml");
            }
        }
        ///////////////////////////////////////////
        // Operations

        // Write the document to disk
        public bool Save()
        {
            // Read once into a local so the temporary and backup names below are built from the
            // same path.
            string path = FileName;

            // If the file already exists then we need to write to to a temporary file and
            // then perform a file system based transcation with File.Replace
            // This will ensure that we do not get a partial file in the event of a failure
            // during the write
            Boolean exists = File.Exists(path);
            if (exists == true)
            {
                // The temporary and backup files sit next to Queue.xml as Queue.xml.new and
                // Queue.xml.bak, on the same volume, which File.Replace needs.
                string tempPath = path + ".new";
                string backupPath = path + ".bak";
                ms_Document.Save(tempPath);
                if (File.Exists(tempPath) == true)
                {
                    // File.Replace moves the new file over Queue.xml and keeps the previous
                    // contents as the backup, so the target always holds either the old or the new
                    // full document. Exceptions from saving or replacing are not caught here and
                    // reach the caller.
                    File.Replace(tempPath, path, backupPath);
                    // The backup is only kept until the replace has succeeded; after that it is
                    // deleted, so no .bak file remains after a normal save.
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                }
            }
            else
            {
                // FileName has usually created this folder already; this second check only matters
                // if the folder vanished in between. A failed create is the one case where Save
                // returns false instead of throwing.
                string folder = Path.GetDirectoryName(path);
                if (!Directory.Exists(folder))
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                    }
                    catch
                    {
                        return false;
                    }
                }

                // No earlier file exists, so there is nothing to protect and the document is
                // written straight to its final path.
                ms_Document.Save(path);
            }

            // True means the write path finished. It is also returned when the temporary file was
            // not found after saving and no replace took place.
            return true;
        }

        /// <summary>
        /// Replaces the shared document with the file's contents and calls actionAddCommand once
        /// per "item" element, in document order. It returns false if the file is missing, the root
        /// is not "queue", an annotation item lacks its name, id or type, or any parse step throws.
        /// Commands already passed to the callback stay delivered even when a later item fails.
        /// </summary>
        public bool Load(Action<Command> actionAddCommand)
        {
            // A missing file returns false before the shared document is touched, so the in-memory
            // queue stays as it was.
            if (!File.Exists(FileName))
            {
                return false;
            }

            try
            {
                // Assigned before any validation, so even when Load later returns false, the
                // shared document is the newly read file.
                ms_Document = XDocument.Load(FileName);

                // Element returns null when the root has another name. This path returns false
                // without moving the file aside, unlike the exception path below.
                XElement queue = ms_Document.Element("queue");
                if (queue == null)
                {
                    return false;
                }

                // Any missing required attribute throws here: int.Parse on a null string, or an
                // explicit (bool), (int) or (double) cast of an absent XAttribute. Each of these
                // ends in the catch block. Only (string) casts return null for an absent
                // attribute.
                foreach (XElement command in queue.Elements("item"))
                {
                    Command acommand = new Command();

                    // The element's text is the numeric status that BuildXMLNode and
                    // UpdateXMLNodeConversionStatus write. For example, text "2" becomes
                    // (ConvertStatus)2, and the progress text is derived from it rather than
                    // stored.
                    acommand.Status = (ConvertStatus)int.Parse(command.Value);
                    acommand.ProgressText = App.returnStatusText(acommand.Status);

                    // Enums are stored as their integer values, so the numbering of SlideFormat,
                    // CallerApp and FileType must stay stable for old queue files to load.
                    acommand.InputFormat = (SlideFormat)int.Parse((string)command.Attribute("input_format"));
                    acommand.InputSlide = new SlideData();
                    acommand.InputSlide.path = (string)command.Attribute("input_path");
                    acommand.InputSlide.name = (string)command.Attribute("input_name");
                    acommand.InputSlide.caller = (CallerApp)int.Parse((string)command.Attribute("caller_app"));
                    acommand.InputSlide.displayname = (string)command.Attribute("input_display_name");
                    acommand.InputType = (FileType)int.Parse((string)command.Attribute("input_type"));

                    // Server details are read only for server input, matching BuildXMLNode, which
                    // writes them only in that case.
                    if (acommand.InputType == FileType.FT_SERVER)
                    {
                        acommand.InputSlide.servername = (string)command.Attribute("input_server");
                        acommand.InputSlide.username = (string)command.Attribute("input_user_name");
                        acommand.InputSlide.sessionid = (string)command.Attribute("input_session_id");
                        // Stored as 1 or 0 by BuildXMLNode; any non-zero number reads back as
                        // true.
                        acommand.InputSlide.secureconnection = int.Parse((string)command.Attribute("input_secure_connection")) == 0 ? false : true;
                        acommand.InputSlide.id = (string)command.Attribute("input_id");

                        // Input server folder data is optional; the presence of isf_server_name
                        // decides whether the whole block is read. If it is present, the
                        // isf_secure_connection, isf_read, isf_write and isf_save attributes must
                        // also be present, or parsing throws.
                        if (command.Attribute("isf_server_name") != null)
                        {
                            acommand.InputServerFolder = new FolderData();

                            acommand.InputServerFolder.servername = (string)command.Attribute("isf_server_name");
                            acommand.InputServerFolder.username = (string)command.Attribute("isf_user_name");
                            acommand.InputServerFolder.sessionid = (string)command.Attribute("isf_session_id");
                            acommand.InputServerFolder.secureconnection = int.Parse((string)command.Attribute("isf_secure_connection")) == 0 ? false : true;
                            acommand.InputServerFolder.read = int.Parse((string)command.Attribute("isf_read"));
                            acommand.InputServerFolder.write = int.Parse((string)command.Attribute("isf_write"));
                            acommand.InputServerFolder.save = int.Parse((string)command.Attribute("isf_save"));
                            acommand.InputServerFolder.name = (string)command.Attribute("isf_name");
                            acommand.InputServerFolder.id = (string)command.Attribute("isf_id");
                            acommand.InputServerFolder.barcode = (string)command.Attribute("isf_barcode");
                            acommand.InputServerFolder.path = (string)command.Attribute("isf_path");
                            acommand.InputServerFolder.serverpath = (string)command.Attribute("isf_server_path");
                            acommand.InputServerFolder.directorypath = (string)command.Attribute("isf_directory_path");
                            acommand.InputServerFolder.displayname = (string)command.Attribute("isf_display_name");

                            // CaseCenterFolderData is rebuilt only when its description was
                            // stored; its type is then required.
                            if (command.Attribute("isf_ccdata_description") != null)
                            {
                                acommand.InputServerFolder.ccdata = new CaseCenterFolderData();

                                acommand.InputServerFolder.ccdata.description = (string)command.Attribute("isf_ccdata_description");
                                acommand.InputServerFolder.ccdata.type = (FolderType)int.Parse((string)command.Attribute("isf_ccdata_type"));
                            }

                            // The hierarchy is not stored in the file; it is rebuilt as a single
                            // entry with id 0 that points back to the folder itself.
                            acommand.InputServerFolder.folderhierarchy = new List<FolderHierarchy>();
                            acommand.InputServerFolder.folderhierarchy.Add(new FolderHierarchy { id = 0, folder = acommand.InputServerFolder });
                        }
                    }

                    // Coordinates are stored as numbers each followed by "|", so "10|20|30|"
                    // yields 10, 20 and 30.
                    string ai = (string)command.Attribute("input_annotation_coords");
                    if (ai != null)
                    {
                        acommand.InputSlide.annotationdata = new AnnotationData();

                        var nums = new List<long>();
                        while (true)
                        {
                            // The loop peels off one number per "|". For "10|20|", the first pass
                            // finds "|" at 2 and adds 10, leaving "20|"; the second pass adds 20,
                            // leaving "".
                            int seppos = ai.IndexOf("|");

                            // Stops when no "|" remains (-1) or the text starts with "|" (0). An
                            // empty string or a leading "|" yields no coordinates, and trailing
                            // text without a final "|" is ignored.
                            if (seppos <= 0)
                            {
                                break;
                            }

                            // Each piece is parsed with int.Parse before being widened to long, so
                            // a value outside the int range or non-numeric text throws into the
                            // catch block.
                            nums.Add(int.Parse(ai.Substring(0, seppos)));
                            ai = ai.Substring(seppos + 1);
                        }

                        acommand.InputSlide.annotationdata.annotationcoords = nums.ToArray();

                        // Once coordinates are present, the annotation name, id and type are
                        // required. Returning false here skips the remaining items but keeps the
                        // file in place and keeps commands already delivered.
                        string n = (string)command.Attribute("input_annotation_name");
                        if (n == null)
                        {
                            return false;
                        }
                        acommand.InputSlide.annotationdata.annotationname = n;

                        string id = (string)command.Attribute("input_annotation_id");
                        if (id == null)
                        {
                            return false;
                        }
                        acommand.InputSlide.annotationdata.annotationid = id;

                        string t = (string)command.Attribute("input_annotation_type");
                        if (t == null)
                        {
                            return false;
                        }
                        acommand.InputSlide.annotationdata.type = (AnnotationType)int.Parse(t);
                    }

                    // Output format, type, folder and file are read for every item. Folder and
                    // file may be null if absent, while format and type are required.
                    acommand.OutputFormat = (SlideFormat)int.Parse((string)command.Attribute("output_format"));
                    acommand.OutputType = (FileType)int.Parse((string)command.Attribute("output_type"));
                    acommand.OutputFolder = (string)command.Attribute("output_folder");
                    acommand.OutputFile = (string)command.Attribute("output_file");

                    // For server output, the connection block is optional but the output server
                    // folder is always created. Its osf_secure_connection and
                    // output_server_folder_type attributes must be present.
                    if (acommand.OutputType == FileType.FT_SERVER)
                    {
                        if (command.Attribute("output_server") != null)
                        {
                            // Only the server, user name and secure flag are stored. The password
                            // comes back empty and the client null, so a reloaded command has to
                            // reconnect with fresh credentials.
                            acommand.OutputConnection = new ServerConnection
                            {
                                client = null,
                                server = (string)command.Attribute("output_server"),
                                username = (string)command.Attribute("output_user_name"),
                                password = String.Empty,
                                secure = int.Parse((string)command.Attribute("output_secure_connection")) == 0 ? false : true
                            };
                        }

                        // Unlike the input side, the output folder has no hierarchy list rebuilt;
                        // only its flat fields are restored.
                        acommand.OutputServerFolder = new FolderData();
                        acommand.OutputServerFolder.servername = (string)command.Attribute("osf_server_name");
                        acommand.OutputServerFolder.username = (string)command.Attribute("osf_user_name");
                        acommand.OutputServerFolder.sessionid = (string)command.Attribute("osf_session_id");
                        acommand.OutputServerFolder.secureconnection = int.Parse((string)command.Attribute("osf_secure_connection")) == 0 ? false : true;
                        acommand.OutputServerFolder.name = (string)command.Attribute("osf_name");
                        acommand.OutputServerFolder.id = (string)command.Attribute("osf_id");
                        acommand.OutputServerFolder.barcode = (string)command.Attribute("osf_barcode");
                        acommand.OutputServerFolder.path = (string)command.Attribute("osf_path");
                        acommand.OutputServerFolder.serverpath = (string)command.Attribute("osf_server_path");
                        acommand.OutputServerFolder.directorypath = (string)command.Attribute("osf_directory_path");
                        acommand.OutputServerFolder.displayname = (string)command.Attribute("osf_display_name");

                        if (command.Attribute("osf_ccdata_description") != null)
                        {
                            acommand.OutputServerFolder.ccdata = new CaseCenterFolderData();

                            acommand.OutputServerFolder.ccdata.description = (string)command.Attribute("osf_ccdata_description");
                            acommand.OutputServerFolder.ccdata.type = (FolderType)int.Parse((string)command.Attribute("osf_ccdata_type"));
                        }

                        // The barcode source is stored only for the barcode-parse folder type, so
                        // it is read only in that case.
                        acommand.OutputServerFolderType = (ServerFolderType)int.Parse((string)command.Attribute("output_server_folder_type"));
                        if (acommand.OutputServerFolderType == ServerFolderType.SFT_CCBARCODEPARSE)
                        {
                            acommand.OutputBarcodeSource = (BarcodeSource)int.Parse((string)command.Attribute("output_barcode_source"));
                        }
                    }

                    // Each format-specific block below reads exactly the attributes that
                    // BuildXMLNode writes under the same condition. Changing a condition on one
                    // side without the other makes reloads throw.
                    if (acommand.OutputFormat == SlideFormat.MRXS)
                    {
                        acommand.swArchiveAnnotations   = (bool)command.Attribute("prop_archive_annotations");
                        acommand.swTransferOnly         = (bool)command.Attribute("prop_transfer_only");
                        acommand.swCopyOrganStaining    = (bool)command.Attribute("prop_organ_staining");
                    }

                    // The DICOM settings are read for every item, although BuildXMLNode writes
                    // them only for DICOM output. Any absent attribute falls back to the current
                    // application setting. For a TIFF-output item, for example, all ten values
                    // come from Properties.Settings.Default.
                    var temp_attribute = command.Attribute("prop_dcm_max_frame");
                    acommand.swDicomMaxFrame        = temp_attribute == null ? Properties.Settings.Default.DicomMaxFrame : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_basic_offset");
                    acommand.swDicomBasicOffset     = temp_attribute == null ? Properties.Settings.Default.DicomBasicOffset : (bool)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_depth_acc");
                    acommand.swDicomDepthAcc        = temp_attribute == null ? Properties.Settings.Default.DicomDepthAccuracy : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_optical_path");
                    acommand.swDicomOpticalPath     = temp_attribute == null ? Properties.Settings.Default.DicomOpticalPath : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_optical_ref");
                    acommand.swDicomOpticalRef      = temp_attribute == null ? Properties.Settings.Default.DicomSharedOpticalRef : (bool)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_pixel_acc");
                    acommand.swDicomPixelAcc        = temp_attribute == null ? Properties.Settings.Default.DicomPixelAccuracy : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_plane_pos");
                    acommand.swDicomPlanePos        = temp_attribute == null ? Properties.Settings.Default.DicomSharedPlanePos : (bool)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_tile_pool");
                    acommand.swDicomTilePool        = temp_attribute == null ? Properties.Settings.Default.DicomTilePool : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_utc_bias");
                    acommand.swDicomUtcBias         = temp_attribute == null ? Properties.Settings.Default.DicomUtcBias : (int)temp_attribute;
                    temp_attribute = command.Attribute("prop_dcm_xy_acc");
                    acommand.swDicomXYAcc           = temp_attribute == null ? Properties.Settings.Default.DicomXYAccuracy : (int)temp_attribute;

                    // TIFF output attributes have no fallback; a TIFF item missing any of them
                    // throws into the catch block.
                    if (acommand.OutputFormat == SlideFormat.TIFF)
                    {
                        acommand.swTiffZeroBasedIndex               = (bool)command.Attribute("prop_tiledtiff_zero_based_index");
                        acommand.swTiffType                         = (int)command.Attribute("prop_tiledtiff_type");
                        acommand.swTiledTiffCompressionType         = (int)command.Attribute("prop_tiledtiff_compression_type");
                        acommand.swTiledTiffCompressionRate         = (int)command.Attribute("prop_tiledtiff_compression_rate");
                        acommand.swTiledTiffFileGeneration          = (int)command.Attribute("prop_tiledtiff_file_generation");
                        acommand.swTiledTiffColor                   = (int)command.Attribute("prop_tiledtiff_color");
                        acommand.swZoomlevelResolution              = (int)command.Attribute("prop_zoom_level_resolution");
                    }

                    if (acommand.OutputFormat == SlideFormat.SVS || acommand.OutputFormat == SlideFormat.NDPI || acommand.OutputFormat == SlideFormat.ROCHE)
                    {
                        acommand.swTiffCompressionChange            = (bool)command.Attribute("prop_compression_change");
                        acommand.swTiffCompressionRate              = (int)command.Attribute("prop_compression_rate");
                        acommand.swTiffCompressionType              = (int)command.Attribute("prop_compression_type");
                    }

                    // Rotation depends on the input format, while the compression block above
                    // depends on the output format; both mirror the matching branches in
                    // BuildXMLNode.
                    if (acommand.InputFormat == SlideFormat.SVS || acommand.InputFormat == SlideFormat.NDPI)
                    {
                        acommand.swRotate                           = (bool)command.Attribute("prop_rotate");
                    }

                    if (acommand.InputFormat == SlideFormat.NDPI)
                    {
                        acommand.swHamaBrightness                   = (double)command.Attribute("prop_hama_brightness");
                        acommand.swHamaContrast                     = (double)command.Attribute("prop_hama_contrast");
                        acommand.swHamaGamma                        = (double)command.Attribute("prop_hama_gamma");
                    }

                    if (acommand.InputFormat == SlideFormat.BMP || acommand.InputFormat == SlideFormat.JPG || acommand.InputFormat == SlideFormat.PNG || acommand.InputFormat == SlideFormat.JP2 || acommand.InputFormat == SlideFormat.JP2T || acommand.InputFormat == SlideFormat.JPEGXR || acommand.InputFormat == SlideFormat.TIFF)
                    {
                        acommand.swXResolution                      = (double)command.Attribute("prop_x_resolution");
                        acommand.swYResolution                      = (double)command.Attribute("prop_y_resolution");
                    }

                    if (acommand.OutputFormat == SlideFormat.MRXS)
                    {
                        acommand.swAlwaysJpegInMrxsOutput           = (bool)command.Attribute("always_jpeg_in_mrxs_output");
                        acommand.swJpegInMrxsCompressionRate        = (int)command.Attribute("jpeg_in_mrxs_compression_rate");
                    }

                    // Anonymisation is stored only when both input and output are among MRXS, SVS,
                    // NDPI and DICOM.
                    if ((acommand.InputFormat == SlideFormat.MRXS || acommand.InputFormat == SlideFormat.SVS || acommand.InputFormat == SlideFormat.NDPI || acommand.InputFormat == SlideFormat.DICOM) &&
                        (acommand.OutputFormat == SlideFormat.MRXS || acommand.OutputFormat == SlideFormat.SVS || acommand.OutputFormat == SlideFormat.NDPI || acommand.OutputFormat == SlideFormat.DICOM))
                    {
                        acommand.swAnonymizeSlide                   = (bool)command.Attribute("anonymize_slide");
                    }

                    // Only MRXS-to-DICOM conversions store a tile size; an item without it falls
                    // back to the TileSize setting.
                    if (acommand.InputFormat == SlideFormat.MRXS && acommand.OutputFormat == SlideFormat.DICOM)
                    {
                        temp_attribute = command.Attribute("prop_output_tile_size");
                        acommand.swOutputTileSize                   = temp_attribute == null ? Properties.Settings.Default.TileSize : (int)temp_attribute;
                    }

                    // These attributes are read for every item and, apart from the regex string,
                    // must be present.
                    acommand.swDeleteInput                          = (bool)command.Attribute("prop_delete");

                    acommand.swBarcodeParseRegex                    = (string)command.Attribute("prop_barcode_parse_regex");

                    acommand.swExportAnnotationMetadata             = (bool)command.Attribute("prop_export_annotation_metadata");

                    acommand.ThumbnailImage                         = (int)command.Attribute("generate_thumbnail");

                    acommand.errormessage                           = (string)command.Attribute("error_message");

                    // The regex and error message come back null when absent, while
                    // is_folder_conversion and generate_thumbnail are required.
                    acommand.isFolderAdd                            = (bool)command.Attribute("is_folder_conversion");

                    // The id links the item to RemoveXMLItem, which matches items by this
                    // attribute.
                    acommand.ID = int.Parse((string)command.Attribute("id"));

                    acommand.finishedsuccess = false;

                    // Keeping the source element lets UpdateXMLNodeConversionStatus,
                    // UpdateXMLNodeDeleteFlag and BuildXMLNode later edit this node in place
                    // inside the shared document.
                    acommand.QueueNode = command;

                    // Each command is delivered as soon as it is built, before the next item is
                    // parsed.
                    actionAddCommand(acommand);
                }
            }
            catch
            {
                // Any exception while reading the file or an item lands here. The file is then set
                // aside so the next start does not fail on the same contents.
                var directory = Path.GetDirectoryName(FileName);
                var fileName = Path.GetFileName(FileName);
                try
                {
                    // The unreadable file is copied to the same folder with "~" put in front of
                    // its name, overwriting an earlier copy, and then deleted. Queue.xml becomes
                    // ~Queue.xml.
                    File.Copy(FileName, Path.Combine(directory, "~" + fileName), true);
                    File.Delete(FileName);
                }
                catch
                {
                }

                // Failures while copying or deleting are swallowed, so the caller only sees false.
                // In that case the bad file may still be in place.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills nodeXML with the command's attributes and status text, or creates a new "item"
        /// when nodeXML is null. The new element is not added to the shared document here; it is
        /// only reachable through c.QueueNode, so the caller must attach it before Save. Returns
        /// false for a null command or any exception.
        /// </summary>
        public bool BuildXMLNode(XElement nodeXML, Command c)
        {
            if (c == null)
            {
                return false;
            }

            try
            {
                // A reused node is cleared first, so attributes from a previous format combination
                // cannot linger and collide with the Add calls below.
                if (nodeXML == null)
                {
                    nodeXML = new XElement("item");
                }
                else
                {
                    // RemoveAll drops both attributes and child nodes. If an exception follows, a
                    // reused node stays partly rebuilt and c.QueueNode is not reassigned.
                    nodeXML.RemoveAll();
                }

                // The XAttribute constructor throws on a null value. So the input path and name,
                // output folder and file, the server user names, the barcode regex and the error
                // message must be non-null here, or the method returns false.
                nodeXML.Add(new XAttribute("input_format", ((int)c.InputFormat).ToString()));
                nodeXML.Add(new XAttribute("input_type", ((int)c.InputType).ToString()));
                nodeXML.Add(new XAttribute("input_path", c.InputSlide.path));
                nodeXML.Add(new XAttribute("input_name", c.InputSlide.name));
                nodeXML.Add(new XAttribute("caller_app", ((int)c.InputSlide.caller).ToString()));

                // Optional strings are written only when non-null; Load reads their absence back
                // as null.
                if (c.InputSlide.displayname != null)
                {
                    nodeXML.Add(new XAttribute("input_display_name", c.InputSlide.displayname));
                }

                if (c.InputType == FileType.FT_SERVER)
                {
                    nodeXML.Add(new XAttribute("input_server", c.InputSlide.servername));
                    nodeXML.Add(new XAttribute("input_user_name", c.InputSlide.username));
                    // Booleans for connections are written as 1 or 0 to match the int.Parse in
                    // Load. The sw* flags further down are written as "true" or "false" and read
                    // back with bool casts.
                    nodeXML.Add(new XAttribute("input_secure_connection", (c.InputSlide.secureconnection == true ? 1 : 0)));

                    if (c.InputSlide.sessionid != null)
                    {
                        nodeXML.Add(new XAttribute("input_session_id", c.InputSlide.sessionid));
                    }

                    if (c.InputSlide.id != null)
                    {
                        nodeXML.Add(new XAttribute("input_id", c.InputSlide.id));
                    }

                    if (c.InputServerFolder != null)
                    {
                        nodeXML.Add(new XAttribute("isf_server_name", c.InputServerFolder.servername));
                        nodeXML.Add(new XAttribute("isf_user_name", c.InputServerFolder.username));

                        if (c.InputServerFolder.sessionid != null)
                        {
                            nodeXML.Add(new XAttribute("isf_session_id", c.InputServerFolder.sessionid));
                        }

                        nodeXML.Add(new XAttribute("isf_secure_connection", (c.InputServerFolder.secureconnection == true ? 1 : 0)));
                        nodeXML.Add(new XAttribute("isf_read", c.InputServerFolder.read));
                        nodeXML.Add(new XAttribute("isf_write", c.InputServerFolder.write));
                        nodeXML.Add(new XAttribute("isf_save", c.InputServerFolder.save));

                        if (c.InputServerFolder.name != null)
                        {
                            nodeXML.Add(new XAttribute("isf_name", c.InputServerFolder.name));
                        }

                        if (c.InputServerFolder.id != null)
                        {
                            nodeXML.Add(new XAttribute("isf_id", c.InputServerFolder.id));
                        }

                        if (c.InputServerFolder.barcode != null)
                        {
                            nodeXML.Add(new XAttribute("isf_barcode", c.InputServerFolder.barcode));
                        }

                        if (c.InputServerFolder.path != null)
                        {
                            nodeXML.Add(new XAttribute("isf_path", c.InputServerFolder.path));
                        }

                        if (c.InputServerFolder.serverpath != null)
                        {
                            nodeXML.Add(new XAttribute("isf_server_path", c.InputServerFolder.serverpath));
                        }

                        if (c.InputServerFolder.directorypath != null)
                        {
                            nodeXML.Add(new XAttribute("isf_directory_path", c.InputServerFolder.directorypath));
                        }

                        if (c.InputServerFolder.displayname != null)
                        {
                            nodeXML.Add(new XAttribute("isf_display_name", c.InputServerFolder.displayname));
                        }

                        if (c.InputServerFolder.ccdata != null)
                        {
                            nodeXML.Add(new XAttribute("isf_ccdata_description", c.InputServerFolder.ccdata.description));
                            nodeXML.Add(new XAttribute("isf_ccdata_type", ((int)c.InputServerFolder.ccdata.type).ToString()));
                        }
                    }
                }

                // The annotation name, id and type are written whenever annotation data exists,
                // because Load returns false if any of them is missing once coordinates are
                // present.
                if (c.InputSlide.annotationdata != null)
                {
                    nodeXML.Add(new XAttribute("input_annotation_name", c.InputSlide.annotationdata.annotationname));
                    nodeXML.Add(new XAttribute("input_annotation_id", c.InputSlide.annotationdata.annotationid));
                    nodeXML.Add(new XAttribute("input_annotation_type", ((int)c.InputSlide.annotationdata.type).ToString()));

                    // Every number is followed by "|", including the last, since Load's parser
                    // only takes a number that has a "|" after it. For coordinates 10 and 20 the
                    // result is "10|20|"; no coordinates give "", which Load reads as an empty
                    // array.
                    var annotationstr = string.Empty;
                    foreach (long n in c.InputSlide.annotationdata.annotationcoords)
                    {
                        annotationstr = annotationstr + n.ToString() + "|";
                    }

                    nodeXML.Add(new XAttribute("input_annotation_coords", annotationstr));
                }

                nodeXML.Add(new XAttribute("output_format", ((int)c.OutputFormat).ToString()));
                nodeXML.Add(new XAttribute("output_type", ((int)c.OutputType).ToString()));
                nodeXML.Add(new XAttribute("output_folder", c.OutputFolder));
                nodeXML.Add(new XAttribute("output_file", c.OutputFile));
                
                // For server output, OutputServerFolder must be non-null; a null folder throws
                // here and the method returns false.
                if (c.OutputType == FileType.FT_SERVER)
                {
                    if (c.OutputConnection != null)
                    {
                        nodeXML.Add(new XAttribute("output_server", c.OutputConnection.server));
                        nodeXML.Add(new XAttribute("output_user_name", c.OutputConnection.username));
                        nodeXML.Add(new XAttribute("output_secure_connection", (c.OutputConnection.secure == true ? 1 : 0)));
                    }

                    nodeXML.Add(new XAttribute("osf_server_name", c.OutputServerFolder.servername));
                    nodeXML.Add(new XAttribute("osf_user_name", c.OutputServerFolder.username));

                    if (c.OutputServerFolder.sessionid != null)
                    {
                        nodeXML.Add(new XAttribute("osf_session_id", c.OutputServerFolder.sessionid));
                    }

                    nodeXML.Add(new XAttribute("osf_secure_connection", (c.OutputServerFolder.secureconnection == true ? 1 : 0)));

                    if (c.OutputServerFolder.name != null)
                    {
                        nodeXML.Add(new XAttribute("osf_name", c.OutputServerFolder.name));
                    }

                    if (c.OutputServerFolder.id != null)
                    {
                        nodeXML.Add(new XAttribute("osf_id", c.OutputServerFolder.id));
                    }

                    if (c.OutputServerFolder.barcode != null)
                    {
                        nodeXML.Add(new XAttribute("osf_barcode", c.OutputServerFolder.barcode));
                    }

                    if (c.OutputServerFolder.path != null)
                    {
                        nodeXML.Add(new XAttribute("osf_path", c.OutputServerFolder.path));
                    }

                    if (c.OutputServerFolder.serverpath != null)
                    {
                        nodeXML.Add(new XAttribute("osf_server_path", c.OutputServerFolder.serverpath));
                    }

                    if (c.OutputServerFolder.directorypath != null)
                    {
                        nodeXML.Add(new XAttribute("osf_directory_path", c.OutputServerFolder.directorypath));
                    }

                    if (c.OutputServerFolder.displayname != null)
                    {
                        nodeXML.Add(new XAttribute("osf_display_name", c.OutputServerFolder.displayname));
                    }

                    if (c.OutputServerFolder.ccdata != null)
                    {
                        nodeXML.Add(new XAttribute("osf_ccdata_description", c.OutputServerFolder.ccdata.description));
                        nodeXML.Add(new XAttribute("osf_ccdata_type", ((int)c.OutputServerFolder.ccdata.type).ToString()));
                    }

                    nodeXML.Add(new XAttribute("output_server_folder_type", ((int)c.OutputServerFolderType).ToString()));
                    if (c.OutputServerFolderType == ServerFolderType.SFT_CCBARCODEPARSE)
                    {
                        nodeXML.Add(new XAttribute("output_barcode_source", ((int)c.OutputBarcodeSource).ToString()));
                    }
                }

                // The conditions below must match those in Load. Load requires most of these
                // attributes whenever its condition holds, and only the DICOM and tile-size values
                // have fallbacks.
                if (c.OutputFormat == SlideFormat.MRXS)
                { 
                    nodeXML.Add(new XAttribute("prop_archive_annotations",  c.swArchiveAnnotations));
                    nodeXML.Add(new XAttribute("prop_transfer_only",        c.swTransferOnly));
                    nodeXML.Add(new XAttribute("prop_organ_staining",       c.swCopyOrganStaining));
                }

                // Writing the DICOM values only for DICOM output means other items are reloaded
                // with the current application defaults instead.
                if (c.OutputFormat == SlideFormat.DICOM)
                {
                    nodeXML.Add(new XAttribute("prop_dcm_max_frame",     c.swDicomMaxFrame));
                    nodeXML.Add(new XAttribute("prop_dcm_basic_offset",  c.swDicomBasicOffset));
                    nodeXML.Add(new XAttribute("prop_dcm_depth_acc",     c.swDicomDepthAcc));
                    nodeXML.Add(new XAttribute("prop_dcm_optical_path",  c.swDicomOpticalPath));
                    nodeXML.Add(new XAttribute("prop_dcm_optical_ref",   c.swDicomOpticalRef));
                    nodeXML.Add(new XAttribute("prop_dcm_pixel_acc",     c.swDicomPixelAcc));
                    nodeXML.Add(new XAttribute("prop_dcm_plane_pos",     c.swDicomPlanePos));
                    nodeXML.Add(new XAttribute("prop_dcm_tile_pool",     c.swDicomTilePool));
                    nodeXML.Add(new XAttribute("prop_dcm_utc_bias",      c.swDicomUtcBias));
                    nodeXML.Add(new XAttribute("prop_dcm_xy_acc",        c.swDicomXYAcc));
                }

                if (c.OutputFormat == SlideFormat.TIFF)
                {
                    nodeXML.Add(new XAttribute("prop_tiledtiff_zero_based_index",   c.swTiffZeroBasedIndex));
                    nodeXML.Add(new XAttribute("prop_tiledtiff_type",               c.swTiffType));
                    nodeXML.Add(new XAttribute("prop_tiledtiff_compression_type",   c.swTiledTiffCompressionType));
                    nodeXML.Add(new XAttribute("prop_tiledtiff_compression_rate",   c.swTiledTiffCompressionRate));
                    nodeXML.Add(new XAttribute("prop_tiledtiff_file_generation",    c.swTiledTiffFileGeneration));
                    nodeXML.Add(new XAttribute("prop_tiledtiff_color",              c.swTiledTiffColor));
                    nodeXML.Add(new XAttribute("prop_zoom_level_resolution",        c.swZoomlevelResolution));
                }

                if (c.OutputFormat == SlideFormat.SVS || c.OutputFormat == SlideFormat.NDPI || c.OutputFormat == SlideFormat.ROCHE)
                {
                    nodeXML.Add(new XAttribute("prop_compression_change",           c.swTiffCompressionChange));
                    nodeXML.Add(new XAttribute("prop_compression_rate",             c.swTiffCompressionRate));
                    nodeXML.Add(new XAttribute("prop_compression_type",             c.swTiffCompressionType));
                }

                if (c.InputFormat == SlideFormat.SVS || c.InputFormat == SlideFormat.NDPI)
                {
                    nodeXML.Add(new XAttribute("prop_rotate",                       c.swRotate));
                }

                if (c.InputFormat == SlideFormat.NDPI)
                {
                    nodeXML.Add(new XAttribute("prop_hama_brightness",              c.swHamaBrightness));
                    nodeXML.Add(new XAttribute("prop_hama_contrast",                c.swHamaContrast));
                    nodeXML.Add(new XAttribute("prop_hama_gamma",                   c.swHamaGamma));
                }

                // Resolution is kept only for the listed raster input formats, which are the same
                // list Load checks.
                if (c.InputFormat == SlideFormat.BMP || c.InputFormat == SlideFormat.JPG || c.InputFormat == SlideFormat.PNG || c.InputFormat == SlideFormat.JP2 || c.InputFormat == SlideFormat.JP2T || c.InputFormat == SlideFormat.JPEGXR || c.InputFormat == SlideFormat.TIFF)
                {
                    nodeXML.Add(new XAttribute("prop_x_resolution",                 c.swXResolution));
                    nodeXML.Add(new XAttribute("prop_y_resolution",                 c.swYResolution));
                }

                if (c.OutputFormat == SlideFormat.MRXS)
                {
                    nodeXML.Add(new XAttribute("always_jpeg_in_mrxs_output",        c.swAlwaysJpegInMrxsOutput));
                    nodeXML.Add(new XAttribute("jpeg_in_mrxs_compression_rate",     c.swJpegInMrxsCompressionRate));
                }

                if ((c.InputFormat == SlideFormat.MRXS || c.InputFormat == SlideFormat.SVS || c.InputFormat == SlideFormat.NDPI || c.InputFormat == SlideFormat.DICOM) &&
                    (c.OutputFormat == SlideFormat.MRXS || c.OutputFormat == SlideFormat.SVS || c.OutputFormat == SlideFormat.NDPI || c.OutputFormat == SlideFormat.DICOM))
                {
                    nodeXML.Add(new XAttribute("anonymize_slide",                   c.swAnonymizeSlide));
                }

                if (c.InputFormat == SlideFormat.MRXS && c.OutputFormat == SlideFormat.DICOM)
                {
                    nodeXML.Add(new XAttribute("prop_output_tile_size",             c.swOutputTileSize));
                }

                // These attributes are written for every item; Load reads them all without any
                // condition.
                nodeXML.Add(new XAttribute("prop_delete",                              c.swDeleteInput));
                nodeXML.Add(new XAttribute("prop_barcode_parse_regex",                 c.swBarcodeParseRegex));
                nodeXML.Add(new XAttribute("prop_export_annotation_metadata",          c.swExportAnnotationMetadata));
                nodeXML.Add(new XAttribute("generate_thumbnail",                       c.ThumbnailImage));
                nodeXML.Add(new XAttribute("error_message",                            c.errormessage));
                nodeXML.Add(new XAttribute("is_folder_conversion",                     c.isFolderAdd));
                nodeXML.Add(new XAttribute("id",                                       c.ID));
                // Set last, so the node's text holds only the numeric status. Setting Value
                // replaces any child content with this text.
                nodeXML.Value = ((int)c.Status).ToString();
                // The command now points at the rebuilt node, so later status and delete-flag
                // updates edit this element.
                c.QueueNode = nodeXML;
            }
            catch
            {
                // Any exception, including a null value given to XAttribute, is reported only as
                // false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Patches an existing item in place: the element text gets the numeric status, and
        /// error_message is updated only if the node already has that attribute. Returns false only
        /// for a null node or command.
        /// </summary>
        public bool UpdateXMLNodeConversionStatus(XElement XMLNode, Command c)
        {
            if (XMLNode == null || c == null)
            {
                return false;
            }

            // A node without error_message is left without it; this method never adds the
            // attribute.
            XAttribute errorattribute = XMLNode.Attribute("error_message");
            if (errorattribute != null)
            {
                errorattribute.SetValue(c.errormessage);
            }

            // The change lands in the shared document only if XMLNode belongs to it, for example a
            // QueueNode set by Load or an attached BuildXMLNode result.
            XMLNode.Value = ((int)c.Status).ToString();

            return true;
        }

        /// <summary>
        /// Rewrites only the prop_delete attribute with the command's current flag, leaving every
        /// other attribute and the status untouched.
        /// </summary>
        public bool UpdateXMLNodeDeleteFlag(XElement XMLNode, Command c)
        {
            if (XMLNode == null || c == null)
            {
                return false;
            }

            // As with the error message, the flag is updated only when the attribute already
            // exists; otherwise the call still returns true.
            XAttribute deleteattribute = XMLNode.Attribute("prop_delete");
            if (deleteattribute != null)
            {
                deleteattribute.SetValue(c.swDeleteInput);
            }

            return true;
        }

        /// <summary>
        /// Removes every item whose id equals the given id, so duplicates all go, and returns true
        /// even when none matched. The shared document must have a "queue" root, and each item must
        /// carry a numeric id, or the query throws to the caller.
        /// </summary>
        public bool RemoveXMLItem(int id)
        {
            // The query is lazy, so the id parsing and matching happen when it is enumerated
            // below.
            var removeitems = from el in ms_Document.Element("queue").Elements("item")
                              where int.Parse((string)el.Attribute("id")) == id
                              select el;

            // ToList takes all matches before any removal, so removing elements does not disturb
            // the enumeration of the live sibling sequence.
            foreach (XElement el in removeitems.ToList())
            {
                el.Remove();
            }

            // The removal changes only the in-memory document; Save has to be called to update
            // Queue.xml.
            return true;
        }

        /// <summary>
        /// Set once by the Instance getter; the private constructor keeps other code from making a
        /// second instance.
        /// </summary>
        private static QueueDocument ms_Instance; // Singleton
        /// <summary>
        /// Shared by every caller through Instance. It is replaced wholesale by Load and by the
        /// Document setter, while the other methods change it in place.
        /// </summary>
        private static XDocument ms_Document;
    }
}
