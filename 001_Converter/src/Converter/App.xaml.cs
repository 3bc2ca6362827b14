/*
 * Starts the WPF converter as a single instance and turns its command-line argument into queued
 * conversion work. Main parses the options, builds the App and its MainWindow, then calls initApp,
 * which SignalExternalCommandLineArgs also calls when arguments are passed on to the running
 * instance. initApp loads the saved queue once, then reads either a handoff XML through
 * readSlidesXML and ReadCommonSlideDataFromXML, or a single slide path through
 * addCommandFromArgument. Commands take their settings from a per-input-format settings object
 * through LoadParamtersExt and loadParameters, and their output location from
 * ResolveOutputExternalCall. The culture chosen in the constructor is kept in AppCultureOverride
 * and reapplied by returnStatusText.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Shell;
using System.Xml;
using Converter.DefaultParameters;
using Converter.Properties;
using CommandLine;

namespace Converter
{
    /// <summary>
    /// Interaction logic for App
    /// </summary>
    public partial class App : Application, Microsoft.Shell.ISingleInstanceApp
    {
        //Input Format Checker
        private static ConverterService.FormatChecker m_FormatChecker = new ConverterService.FormatChecker();
        public static bool ms_bSaved = false;
        /// <summary>
        /// These three are filled once by the App constructor from the appSettings section of the
        /// configured config file. Each stays null when its key or the whole section is missing.
        /// </summary>
        public static string userVersion = null;
        public static string buildVersion = null;
        public static string copyright = null;
        /// <summary>
        /// Bound by the CommandLine parser in GetOptions. When -s or --silent is set, Main hides
        /// the window, initApp runs with visible false, and a single slide path passes true to
        /// HandleAutomaticStart.
        /// </summary>
        public class Options
        {
            [Option('s', "silent", Required = false, HelpText = "Silent run.")]
            public bool Silent { get; set; }
        }
        private System.Globalization.CultureInfo cultureOverride;

        /// <summary>
        /// Static copy of the culture picked in the constructor. returnStatusText puts it back on
        /// the calling thread, so status labels are localized the same way on every thread.
        /// </summary>
        public static CultureInfo AppCultureOverride;

        /// <summary>
        /// Copies every property of a settings object onto the command, choosing the target field
        /// from the key suffix. Keys that match no case are skipped. The switch is case-sensitive,
        /// so the suffix must match the spelling in the case labels exactly. There is no try here,
        /// so a value that fails to convert throws out to the caller, and the keys after it in the
        /// loop are not applied.
        /// </summary>
        private static void loadParameters(Command c, System.Configuration.ApplicationSettingsBase settings)
        {
            foreach (SettingsPropertyValue prop in settings.PropertyValues)
            {
                // The key is whatever follows the first underscore. "MrxsInput_outputformat" gives
                // "outputformat". A name with no underscore gives IndexOf of -1, so Substring(0)
                // returns the whole name.
                var param = prop.Name.Substring(prop.Name.IndexOf('_') + 1);
                switch (param)
                {
                    // The stored integer is cast straight to the enum. A number with no matching
                    // member is still accepted as an enum value.
                    case "outputformat":
                        c.OutputFormat = (ConverterService.SlideFormat)(Convert.ToInt32(prop.PropertyValue));
                        break;
                    case "outputfolder":
                        c.OutputFolder = prop.PropertyValue.ToString();
                        break;
                    case "outputtype":
                        c.OutputType = (FileType)(Convert.ToInt32(prop.PropertyValue));
                        break;
                    case "outputserver":
                        // The connection object is created by whichever connection key comes
                        // first, so the order of properties in the settings does not matter. With
                        // no connection key at all, OutputConnection keeps the value it already
                        // had.
                        if (c.OutputConnection == null) c.OutputConnection = new ServerConnection();
                        c.OutputConnection.server = prop.PropertyValue.ToString();
                        break;
                    case "outputusername":
                        if (c.OutputConnection == null) c.OutputConnection = new ServerConnection();
                        c.OutputConnection.username = prop.PropertyValue.ToString();
                        break;
                    case "outputpassword":
                        if (c.OutputConnection == null) c.OutputConnection = new ServerConnection();
                        // The stored password text goes through PasswordProtection.Unprotect
                        // before it is put on the connection, so the connection holds the result
                        // of that call, not the stored text.
                        c.OutputConnection.password = PasswordProtection.Unprotect(prop.PropertyValue.ToString());
                        break;
                    case "outputsecureconnection":
                        if (c.OutputConnection == null) c.OutputConnection = new ServerConnection();
                        c.OutputConnection.secure = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "outputserverfolder":
                        // OutputServerFolder is created lazily in the same way, and only its id is
                        // filled here. Its path and sessionid come from elsewhere.
                        if (c.OutputServerFolder == null) c.OutputServerFolder = new FolderData();
                        c.OutputServerFolder.id = prop.PropertyValue.ToString();
                        break;
                    case "hamamatsubrightness":
                        // The comma is replaced before the parse with the invariant culture, so
                        // "1,5" and "1.5" both give 1.5. The same applies to contrast and gamma.
                        c.swHamaBrightness = Convert.ToDouble(prop.PropertyValue.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "hamamatsucontrast":
                        c.swHamaContrast = Convert.ToDouble(prop.PropertyValue.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "hamamatsugamma":
                        c.swHamaGamma = Convert.ToDouble(prop.PropertyValue.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "rotate":
                        c.swRotate = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "transferonly":
                        c.swTransferOnly = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "deleteinput":
                        c.swDeleteInput = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "maxframe":
                        c.swDicomMaxFrame = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "opticalpath":
                        c.swDicomOpticalPath = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "basicoffset":
                        c.swDicomBasicOffset = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "utcbias":
                        c.swDicomUtcBias = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "pixelaccuracy":
                        c.swDicomPixelAcc = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "xyaccuracy":
                        c.swDicomXYAcc = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "depthaccuracy":
                        c.swDicomDepthAcc = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "sharedplanepos":
                        c.swDicomPlanePos = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "sharedopticalref":
                        c.swDicomOpticalRef = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "tilepool":
                        c.swDicomTilePool = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiffcompressionchange":
                        c.swTiffCompressionChange = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "tiffcompressiontype":
                        c.swTiffCompressionType = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiffcompressionrate":
                        c.swTiffCompressionRate = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiledtiffcompressiontype":
                        c.swTiledTiffCompressionType = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiledtiffcompressionrate":
                        c.swTiledTiffCompressionRate = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiledtiffcolor":
                        c.swTiledTiffColor = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiffsize":
                        c.swTiffType = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "tiffzerobasedindex":
                        c.swTiffZeroBasedIndex = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "xresolution":
                        // These two values get no comma replacement. When they are stored as text,
                        // the decimal separator must be a dot for the invariant-culture parse.
                        c.swXResolution = Convert.ToDouble(prop.PropertyValue, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "yresolution":
                        c.swYResolution = Convert.ToDouble(prop.PropertyValue, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "archiveannotations":
                        c.swArchiveAnnotations = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "outputservertype":
                        c.OutputServerFolderType = (ServerFolderType)(prop.PropertyValue);
                        break;
                    case "outputbarcoderegex":
                        c.swBarcodeParseRegex = prop.PropertyValue.ToString();
                        break;
                    case "zoomlevelresolution":
                        // int.Parse on the text form throws for values such as "2.5" or an empty
                        // string, and that exception leaves loadParameters.
                        c.swZoomlevelResolution = int.Parse(prop.PropertyValue.ToString());
                        break;
                    case "copyorganstaining":
                        c.swCopyOrganStaining = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "ServerSideBarcodeParsingUseBarcode":
                        // The boolean picks the barcode source. True selects BS_SERVERPARSING, and
                        // false selects BS_SLIDENAME.
                        c.OutputBarcodeSource = Convert.ToBoolean(prop.PropertyValue) ? BarcodeSource.BS_SERVERPARSING : BarcodeSource.BS_SLIDENAME;
                        break;
                    case "TiledTiffFileGeneration":
                        c.swTiledTiffFileGeneration = int.Parse(prop.PropertyValue.ToString());
                        break;
                    case "AlwaysJpegInMrxsOutput":
                        c.swAlwaysJpegInMrxsOutput = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "JpegInMrxsCompressionRate":
                        c.swJpegInMrxsCompressionRate = Convert.ToInt32(prop.PropertyValue);
                        break;
                    case "AnonymizeSlide":
                        c.swAnonymizeSlide = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "ExportAnnotationMetadata":
                        c.swExportAnnotationMetadata = Convert.ToBoolean(prop.PropertyValue);
                        break;
                    case "TileSize":
                        c.swOutputTileSize = Convert.ToInt32(prop.PropertyValue);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Fills the fields that every kind of slide entry shares from the attributes of a slide
        /// element. It returns false instead of throwing when a required attribute is missing or
        /// the local path cannot be turned into a FileInfo. readSlidesXML then gives up on the
        /// whole handoff.
        /// </summary>
        public static Boolean ReadCommonSlideDataFromXML(XmlNode slide, SlideData s)
        {
            try
            {
                string servername = "";
                string localpath = "";
                string https = "";
                string sessionid = "";
                string slideid = "";

                // The local attribute is required. Reading Value on a missing attribute throws,
                // and the catch turns that into false. Only the exact text "true" selects a local
                // file. Any other value, including "True", is read as a server slide.
                string local = slide.Attributes["local"].Value;

                // thumbnail is reset to 0 on every call. readSlidesXML sets it again only for
                // annotation entries that carry a thumbnail attribute.
                s.thumbnail = 0;

                if (local == "true")
                {
                    localpath = slide.Attributes["localpath"].Value;
                    s.inputtype = FileType.FT_LOCAL;
                    // The FileInfo constructor throws on a malformed path, which also ends in
                    // false. name is only the file name, and displayname is the full path.
                    System.IO.FileInfo t_Info = new System.IO.FileInfo(localpath);
                    s.path = localpath;
                    s.name = t_Info.Name;
                    s.displayname = t_Info.FullName;
                }
                else
                {
                    // hubaddress, https, sessionid and slideid are all required for a server
                    // slide. username is optional and stays unset when absent.
                    servername = slide.Attributes["hubaddress"].Value;
                    https = slide.Attributes["https"].Value;
                    sessionid = slide.Attributes["sessionid"].Value;
                    slideid = slide.Attributes["slideid"].Value;
                    XmlAttribute str_User = slide.Attributes["username"];
                    if (str_User != null)
                    {
                        s.username = str_User.Value;
                    }
                    s.inputtype = FileType.FT_SERVER;
                    s.id = slideid;
                    // secureconnection is true only for the exact text "true".
                    s.secureconnection = (https == "true");
                    s.servername = servername;
                    // Server slides get this fixed literal as path instead of a file path.
                    // ResolveOutputExternalCall only checks that the path is non-empty.
                    s.path = "ezapath";
                    s.displayname = s.id;
                    s.sessionid = sessionid;
                    s.id = slideid;
                }

                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Parses a handoff XML into one tuple per conversion entry. Item1 is the slide, and Item2
        /// is true for MIVATIX spots and whole slides and false for CaseViewer entries. Item3 and
        /// Item4 are the output folder and file, and Item5 is the output format. It returns null
        /// when the file cannot be read, any slide fails ReadCommonSlideDataFromXML, or an
        /// exception escapes the inner try. It never returns a partial list in those cases.
        /// </summary>
        public static List<Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>> readSlidesXML(string xmlpath)
        {
            try
            {
                List<Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>> slides = new List<Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>>();
                // The reader is disposed when the using block ends. The document is fully loaded
                // before that, so every later node access works on memory only.
                using (XmlReader reader = XmlReader.Create(xmlpath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                    // GetElementsByTagName finds slide elements at any depth. Each one is
                    // classified by its children: none gives a CaseViewer entry, "annotation"
                    // first gives one entry per child, and "wholeslide" first gives a Scanner
                    // entry. A slide whose first child has another name adds nothing.
                    foreach (XmlNode slide in doc.GetElementsByTagName("slide"))
                    {
                        XmlNodeList children = slide.ChildNodes;
                        if (children.Count == 0)
                        {
                            SlideData s = new SlideData();
                            if (!ReadCommonSlideDataFromXML(slide, s))
                            {
                                return null;
                            }
                            s.caller = CallerApp.CaseViewer;
                            s.annotationdata = null;
                            // Plain CaseViewer entries carry no output folder or file. The MRXS in
                            // Item5 is only filler, because initApp does not read Item5 for
                            // CaseViewer entries.
                            slides.Add(new Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>(s, false, "", "", ConverterService.SlideFormat.MRXS));
                        }
                        else if (slide.FirstChild.Name == "annotation")
                        {
                            // Possibly multiple annotations
                            foreach (XmlNode annotation in children)
                            {
                                SlideData s = new SlideData();
                                // Each annotation gets its own SlideData read again from the same
                                // slide element. This way the spots of one slide never share an
                                // object, and later changes to name or displayname stay per entry.
                                if (!ReadCommonSlideDataFromXML(slide, s))
                                {
                                    return null;
                                }
                                // The thumbnail attribute is read from the slide, not from the
                                // annotation. int.Parse throws on non-integer text, which ends the
                                // whole read with null.
                                XmlAttribute xa_Thumbnail = slide.Attributes["thumbnail"];
                                if (xa_Thumbnail != null)
                                {
                                    s.thumbnail = int.Parse(xa_Thumbnail.Value);
                                }
                                AnnotationData anno = new AnnotationData();
                                // annotationid and annotationname are required on every child of
                                // an annotation slide. Any child without them throws to the outer
                                // catch.
                                anno.annotationid = annotation.Attributes["annotationid"].Value;
                                anno.annotationname = annotation.Attributes["annotationname"].Value;
                                XmlNode annotationshape = annotation["shape"];
                                if (annotationshape.Attributes["type"].Value == "polygon")
                                {
                                    // The polygon text is comma-separated pairs of space-separated
                                    // x and y values. "10.7 20.2, 30 40.9" gives the pairs "10.7
                                    // 20.2" and " 30 40.9", which are trimmed before the split.
                                    string[] coords = annotationshape.InnerText.Split(',');
                                    long[] xs = new long[coords.Length];
                                    long[] ys = new long[coords.Length];
                                    for (int i = 0; i < coords.Length; ++i)
                                    {
                                        double xt = double.Parse(coords[i].Trim().Split(' ')[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                                        // Coordinates are floored, not rounded. 10.7 becomes 10,
                                        // and -1.5 becomes -2.
                                        xs[i] = long.Parse(Math.Floor(xt).ToString());
                                        double yt = double.Parse(coords[i].Trim().Split(' ')[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                                        ys[i] = long.Parse(Math.Floor(yt).ToString());
                                    }
                                    // The flattened array holds all xs first and then all ys. The
                                    // example pairs give [10, 30, 20, 40], and its length is
                                    // always twice the number of points.
                                    long[] flattenedCoordinates = new long[2 * coords.Length];
                                    xs.CopyTo(flattenedCoordinates, 0);
                                    ys.CopyTo(flattenedCoordinates, xs.Length);
                                    anno.type = AnnotationType.POLYGON;
                                    anno.annotationcoords = flattenedCoordinates;
                                }
                                else if (annotationshape.Attributes["type"].Value == "circle")
                                {
                                    // A circle is stored as [x, y, radius], each floored. A shape
                                    // type other than polygon or circle leaves type and
                                    // annotationcoords at their defaults, and the entry is still
                                    // added.
                                    long x = long.Parse(Math.Floor(double.Parse(annotationshape.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture)).ToString());
                                    long y = long.Parse(Math.Floor(double.Parse(annotationshape.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture)).ToString());
                                    long r = long.Parse(Math.Floor(double.Parse(annotationshape.Attributes["radius"].Value, System.Globalization.CultureInfo.InvariantCulture)).ToString());
                                    long[] coords = { x, y, r };
                                    anno.type = AnnotationType.CIRCLE;
                                    anno.annotationcoords = coords;
                                }
                                s.annotationdata = anno;

                                XmlNode output = annotation["output"];
                                if (output != null)
                                {
                                    string outputpath;
                                    string outputfile;
                                    ConverterService.SlideFormat outputformat;

                                    // folder and file are read before the inner try. When either
                                    // is missing, the exception goes to the outer catch and
                                    // readSlidesXML returns null.
                                    outputpath = output.Attributes["folder"].Value;
                                    outputfile = output.Attributes["file"].Value;
                                    // When output attributes are missing, this catch drops just
                                    // this annotation, with an entry in the error log. The rest of
                                    // the file is still parsed.
                                    try
                                    {
                                        // Format names map one-to-one onto SlideFormat members. An
                                        // unknown name falls to the default case and yields MRXS,
                                        // so it does not drop the entry. A missing format
                                        // attribute throws inside this try instead.
                                        switch (output.Attributes["format"].Value)
                                        {
                                            case "TDH_FF_NOT_IMPLEMENTED":
                                                outputformat = ConverterService.SlideFormat.NOT_IMPLEMENTED;
                                                break;
                                            case "TDH_FF_MRXS":
                                                outputformat = ConverterService.SlideFormat.MRXS;
                                                break;
                                            case "TDH_FF_NDPI": //HAMAMATSU_FILE_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.NDPI;
                                                break;
                                            case "TDH_FF_VMS": //HAMAMATSU_MERGED_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.VMS;
                                                break;
                                            case "TDH_FF_VMU": //HAMAMATSU_UNMERGED_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.VMU;
                                                break;
                                            case "TDH_FF_SVS": //APERIO_FILE_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.SVS;
                                                break;
                                            case "TDH_FF_SIS": //OLYMPUS_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.SIS;
                                                break;
                                            case "TDH_FF_ACI": //LEICA_FILE_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.ACI;
                                                break;
                                            case "TDH_FF_AFI": //LEICA_FLUORESC_FORMAT, 
                                                outputformat = ConverterService.SlideFormat.AFI;
                                                break;
                                            case "TDH_FF_NDPIS": //HAMAMATSU_SCANNER_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.NDPIS;
                                                break;
                                            case "TDH_FF_SIMPLE_TIFF": //WSI_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.SIMPLE_TIFF;
                                                break;
                                            case "TDH_FF_TIFF": //TIFF_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.TIFF;
                                                break;
                                            case "TDH_FF_JPG": //JPG_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.JPG;
                                                break;
                                            case "TDH_FF_PNG": //PNG_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.PNG;
                                                break;
                                            case "TDH_FF_BMP": //BMP_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.BMP;
                                                break;
                                            case "TDH_FF_JP2": //JP2K_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.JP2;
                                                break;
                                            case "TDH_FF_JP2T": //JP2KT_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.JP2T;
                                                break;
                                            case "TDH_FF_ROCHE": //ROCHE_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.ROCHE;
                                                break;
                                            case "TDH_FF_JPEGXR": //JPXR_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.JPEGXR;
                                                break;
                                            case "TDH_FF_DICOM": //DICOM_FILE_FORMAT,
                                                outputformat = ConverterService.SlideFormat.DICOM;
                                                break;
                                            case "TDH_FF_FOLDER": //FOLDER_FORMAT
                                                outputformat = ConverterService.SlideFormat.FOLDER;
                                                break;
                                            default:
                                                outputformat = ConverterService.SlideFormat.MRXS;
                                                break;
                                        }

                                        s.caller = CallerApp.MIVATIX;
                                        // For MIVATIX spots, the annotation name is cleared so that it
                                        // is not appended to the output name. The spot name
                                        // becomes the slide name instead.
                                        s.annotationdata.annotationname = "";
                                        // spotname is also required. When it is missing, the inner
                                        // catch logs the exception and this annotation is not
                                        // added.
                                        s.name = output.Attributes["spotname"].Value;

                                        // Enforce "MIVATIX" pass-"annotation"
                                        slides.Add(new Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>(s, true, outputpath, outputfile, outputformat));
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLogSingleton.Instance.AddExceptionToLogFile(ex);
                                    }
                                }
                                else
                                {
                                    // No output defined
                                    s.caller = CallerApp.CaseViewer;

                                    // Enforce "CaseViewer" pass - "annotation"
                                    slides.Add(new Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>(s, false, "", "", ConverterService.SlideFormat.MRXS));
                                }
                            }
                        }
                        else if (slide.FirstChild.Name == "wholeslide")
                        {
                            // A wholeslide slide yields a single Scanner entry whatever else it
                            // contains. Its output is resolved later from the MRXS settings, not
                            // from the XML.
                            SlideData s = new SlideData();

                            if (!ReadCommonSlideDataFromXML(slide, s))
                            {
                                return null;
                            }

                            s.caller = CallerApp.Scanner;

                            slides.Add(new Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>(s, true, "", "", ConverterService.SlideFormat.MRXS));
                        }
                    }
                    return slides;
                }
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Builds a queued command for a single local slide path in args[1], with the ID set from
        /// counter. Settings come from LoadParamtersExt, and the output from
        /// ResolveOutputExternalCall. Every failure, including an exception or an unsupported input
        /// format, gives null. The request error code from the output step is dropped.
        /// </summary>
        public static Command addCommandFromArgument(string[] args, int counter)
        {

            try
            {
                string parameter = args[1];
                System.IO.FileInfo inputFile = new System.IO.FileInfo(parameter);
                // The input format comes from the shared FormatChecker. It also decides which
                // settings object LoadParamtersExt uses.
                ConverterService.SlideFormat format = m_FormatChecker.GetSlideFormat(parameter);
                Command cmd = new Command();
                cmd.ID = counter;
                cmd.InputFormat = format;
                cmd.InputType = FileType.FT_LOCAL;
                cmd.Status = ConvertStatus.Queued;
                cmd.ProgressText = returnStatusText(ConvertStatus.Queued);
                cmd.finishedsuccess = false;
                SlideData slidedata = new SlideData();
                slidedata.displayname = inputFile.Name;
                slidedata.name = inputFile.Name;
                slidedata.id = null;
                slidedata.inputtype = FileType.FT_LOCAL;
                slidedata.path = parameter;
                slidedata.password = null;
                slidedata.secureconnection = false;
                slidedata.servername = null;
                slidedata.username = null;
                slidedata.annotationdata = null;
                slidedata.caller = CallerApp.ExternalCommand;
                cmd.InputSlide = slidedata;

                // Settings have to be loaded before the output is resolved.
                // ResolveOutputExternalCall reads OutputType, OutputFolder, OutputFormat and the
                // connection that these settings fill in.
                if (!LoadParamtersExt(cmd))
                {
                    return null;
                }

                Tuple<bool, int> result = ResolveOutputExternalCall(cmd);
                if (!result.Item1)
                {
                    return null;
                }

                return cmd;
            }
            catch
            {
                return null;

            }

        }

        /// <summary>
        /// Picks the stored input-default settings object for the command's input format and copies
        /// it onto the command. NDPI and NDPIS share one object, as do SIMPLE_TIFF and TIFF, and
        /// the image formats share ImageInput. Any other format, DICOM and VMS among them, returns
        /// false with no settings applied.
        /// </summary>
        public static bool LoadParamtersExt(Command cmd)
        {
            // INPUT SETTINGS
            switch (cmd.InputFormat)
            {
                //MRXS specific input default values
                case (ConverterService.SlideFormat.MRXS):
                    var o_MRXSData = MrxsInput.Default.MrxsInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    // Save writes the Default object back before its values are copied onto the
                    // command.
                    MrxsInput.Default.Save();
                    loadParameters(cmd, MrxsInput.Default);
                    break;
                //Aperio specific input default values
                case (ConverterService.SlideFormat.SVS):
                    var o_SVSData = AperioInput.Default.AperioInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    AperioInput.Default.Save();
                    loadParameters(cmd, AperioInput.Default);
                    break;
                //Hamamatsu specific input default values
                case (ConverterService.SlideFormat.NDPI):
                case (ConverterService.SlideFormat.NDPIS):
                    var o_NDPIData = HamamatsuInput.Default.HamamatsuInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    HamamatsuInput.Default.Save();
                    loadParameters(cmd, HamamatsuInput.Default);
                    break;
                //Roche TIFF specific input default values
                case (ConverterService.SlideFormat.ROCHE):
                    var o_RocheTiffData = RocheTiffInput.Default.RocheTiffInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    RocheTiffInput.Default.Save();
                    loadParameters(cmd, RocheTiffInput.Default);
                    break;
                //TIFF specific input default values
                case (ConverterService.SlideFormat.SIMPLE_TIFF):
                case (ConverterService.SlideFormat.TIFF):
                    var o_TiffData = TiffInput.Default.TiffInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    TiffInput.Default.Save();
                    loadParameters(cmd, TiffInput.Default);
                    break;
                //IMAGE specific iput default values
                case (ConverterService.SlideFormat.JPG):
                case (ConverterService.SlideFormat.PNG):
                case (ConverterService.SlideFormat.BMP):
                case (ConverterService.SlideFormat.JP2):
                case (ConverterService.SlideFormat.JPEGXR):
                    var o_ImageData = ImageInput.Default.ImageInput_outputformat; // workaround, short-circuiting loadParameters does not get first value in Settings.settings into Default object
                    ImageInput.Default.Save();
                    loadParameters(cmd, ImageInput.Default);
                    break;
                default:
                    return false; 
            }
            return true;
        }
        /// <summary>
        /// Works out OutputFile, and for server output also OutputFolder and OutputServerFolder,
        /// from the command's loaded settings. Item1 reports success. Item2 carries the error code
        /// from GetDefaultFolder, or 0 when the failure is a local check. Type and format pairs
        /// that no branch handles, such as server output with a format other than MRXS, leave the
        /// output fields unchanged and still report success.
        /// </summary>
        public static Tuple<bool, int> ResolveOutputExternalCall(Command cmd)
        {
            // Input with no slide, an empty path or a format the checker could not identify is
            // refused before any output work starts.
            if (cmd.InputSlide == null || cmd.InputSlide.path == null || cmd.InputSlide.path == string.Empty || cmd.InputFormat == ConverterService.SlideFormat.NOT_IMPLEMENTED)
            {
                return new Tuple<bool, int>(false, 0);
            }

            if (cmd.InputFormat == ConverterService.SlideFormat.MRXS)
            {
                if (cmd.OutputType == FileType.FT_LOCAL)
                {
                    // An empty output folder is refused because the file path is built by
                    // combining onto it.
                    if (cmd.OutputFolder == string.Empty)
                    {
                        return new Tuple<bool, int>(false, 0);
                    }
                    string foldertemp = cmd.OutputFolder;
                    // A bare drive such as "D:" gets a backslash first. Path.Combine then gives
                    // "D:\name" and not the drive-relative "D:name".
                    if (cmd.OutputFolder.EndsWith(":"))
                    {
                        foldertemp += "\\";
                    }
                    string filename = cmd.InputSlide.name;
                    // Every character that is invalid in a file name or path is replaced by an
                    // underscore. "a/b:c" becomes "a_b_c". The annotation name added next is not
                    // filtered in this way.
                    string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    var r = new Regex(String.Format("[{0}]", Regex.Escape(invalid)));
                    filename = r.Replace(filename, "_");
                    if (cmd.InputSlide.annotationdata != null && cmd.InputSlide.annotationdata.annotationname != null && cmd.InputSlide.annotationdata.annotationname != string.Empty)
                    {
                        filename += " - " + cmd.InputSlide.annotationdata.annotationname;
                    }
                    // Only SVS and ROCHE output get an extension, and only when isFolderAdd is
                    // false. Every other format leaves OutputFile without one.
                    if (cmd.OutputFormat == ConverterService.SlideFormat.SVS)
                    {
                        cmd.OutputFile = Path.Combine(foldertemp, filename);
                        if (!cmd.isFolderAdd)
                        {
                            cmd.OutputFile += ".svs";
                        }
                    }
                    else if (cmd.OutputFormat == ConverterService.SlideFormat.ROCHE)
                    {
                        cmd.OutputFile = Path.Combine(foldertemp, filename);
                        if (!cmd.isFolderAdd)
                        {
                            cmd.OutputFile += ".tiff";
                        }
                    }
                    else
                    {
                        cmd.OutputFile = Path.Combine(foldertemp, filename);
                    }
                }
                else if (cmd.OutputType == FileType.FT_SERVER && cmd.OutputFormat == ConverterService.SlideFormat.MRXS)
                {
                    if (cmd.OutputConnection == null || cmd.OutputServerFolder == null)
                    {
                        return new Tuple<bool, int>(false, 0);
                    }
                    string filename = cmd.InputSlide.name;
                    if (cmd.InputSlide.annotationdata != null && cmd.InputSlide.annotationdata.annotationname != string.Empty)
                    {
                        filename += " - " + cmd.InputSlide.annotationdata.annotationname;
                    }
                    // With SFT_CCFOLDER, the stored folder id must be set and is looked up on the
                    // server. Any other folder type takes the barcode path, which looks up the
                    // fixed ROOTFOLDERGUID id instead.
                    if (cmd.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                    {
                        if (cmd.OutputServerFolder.id == null)
                        {
                            return new Tuple<bool, int>(false, 0);
                        }
                        int requesterror = 0;
                        FolderData folder = ServerSlideHandling.GetDefaultFolder(cmd.OutputConnection.server, cmd.OutputConnection.secure, cmd.OutputConnection.username, cmd.OutputConnection.password, cmd.OutputServerFolder.id, cmd.OutputServerFolder.sessionid, out requesterror);
                        if (folder == null)
                        {
                            return new Tuple<bool, int>(false, requesterror);
                        }
                        // The folder returned by the server replaces the stored one. Its path then
                        // supplies both OutputFolder and the prefix of OutputFile, as in
                        // "path/name - annotation".
                        cmd.OutputServerFolder = folder;
                        cmd.OutputFolder = cmd.OutputServerFolder.path;
                        cmd.OutputFile = cmd.OutputServerFolder.path + "/" + filename;
                    }
                    else
                    {
                        // Barcode
                        int requesterror = 0;
                        FolderData folder = ServerSlideHandling.GetDefaultFolder(cmd.OutputConnection.server, cmd.OutputConnection.secure, cmd.OutputConnection.username, cmd.OutputConnection.password, "ROOTFOLDERGUID", cmd.OutputServerFolder.sessionid, out requesterror);
                        if (folder == null)
                        {
                            return new Tuple<bool, int>(false, requesterror);
                        }
                        cmd.OutputServerFolder = folder;
                        cmd.OutputFolder = cmd.OutputServerFolder.path;
                        // For barcode placement, OutputFile is not a real file name. It is the
                        // folder's serverpath followed by the localized auto-placement label in
                        // brackets.
                        cmd.OutputFile = cmd.OutputServerFolder.serverpath + " [" + Converter.Properties.Resources.labelPropertyBarcodeAutoPlacement + "]";
                    }
                }
            }
            else
            {
                //Specific input format handle
                if (cmd.InputFormat == ConverterService.SlideFormat.NDPIS)
                {
                    // The input format is narrowed to the family used by the conversion: NDPIS to
                    // NDPI, SIMPLE_TIFF to TIFF, and all image types to JPG. This runs after
                    // LoadParamtersExt has already picked the settings by the original format.
                    cmd.InputFormat = ConverterService.SlideFormat.NDPI;
                }
                else if (cmd.InputFormat == ConverterService.SlideFormat.SIMPLE_TIFF)
                {
                    cmd.InputFormat = ConverterService.SlideFormat.TIFF;
                }
                else if (cmd.InputFormat == ConverterService.SlideFormat.JPEGXR ||
                         cmd.InputFormat == ConverterService.SlideFormat.JP2 ||
                         cmd.InputFormat == ConverterService.SlideFormat.BMP ||
                         cmd.InputFormat == ConverterService.SlideFormat.PNG)
                {
                    cmd.InputFormat = ConverterService.SlideFormat.JPG;
                }

                if (cmd.OutputType == FileType.FT_LOCAL)
                {
                    if (cmd.OutputFolder == string.Empty)
                    {
                        return new Tuple<bool, int>(false, 0);
                    }

                    // For non-MRXS input, the output name is the input file name without its
                    // extension, for example "C:\in\s1.ndpi" becomes "OutputFolder\s1". It is
                    // neither filtered nor given an extension.
                    cmd.OutputFile = Path.Combine(cmd.OutputFolder, Path.GetFileNameWithoutExtension(cmd.InputSlide.path));

                }
                else if (cmd.OutputType == FileType.FT_SERVER && cmd.OutputFormat == ConverterService.SlideFormat.MRXS)
                {
                    if (cmd.OutputConnection == null || cmd.OutputServerFolder == null)
                    {
                        return new Tuple<bool, int>(false, 0);
                    }
                    if (cmd.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                    {
                        if (cmd.OutputServerFolder.id == null)
                        {
                            return new Tuple<bool, int>(false, 0);
                        }
                        int requesterror = 0;
                        FolderData folder = ServerSlideHandling.GetDefaultFolder(cmd.OutputConnection.server, cmd.OutputConnection.secure, cmd.OutputConnection.username, cmd.OutputConnection.password, cmd.OutputServerFolder.id, cmd.OutputServerFolder.sessionid, out requesterror);
                        if (folder == null)
                        {
                            return new Tuple<bool, int>(false, requesterror);
                        }
                        cmd.OutputServerFolder = folder;
                        cmd.OutputFolder = cmd.OutputServerFolder.path;
                        // Server output for non-MRXS input uses the same folder lookup as the MRXS
                        // branch, with the name taken from the input file path.
                        cmd.OutputFile = cmd.OutputServerFolder.path + "/" + Path.GetFileNameWithoutExtension(cmd.InputSlide.path);
                    }
                    else
                    {
                        // Barcode
                        int requesterror = 0;
                        FolderData folder = ServerSlideHandling.GetDefaultFolder(cmd.OutputConnection.server, cmd.OutputConnection.secure, cmd.OutputConnection.username, cmd.OutputConnection.password, "ROOTFOLDERGUID", cmd.OutputServerFolder.sessionid, out requesterror);
                        if (folder == null)
                        {
                            return new Tuple<bool, int>(false, requesterror);
                        }
                        cmd.OutputServerFolder = folder;
                        cmd.OutputFolder = cmd.OutputServerFolder.path;
                        cmd.OutputFile = cmd.OutputServerFolder.serverpath + " [" + Converter.Properties.Resources.labelPropertyBarcodeAutoPlacement + "]";
                    }
                }
            }
            // Success is returned only after one of the branches above, or no branch, has set the
            // output.
            return new Tuple<bool, int>(true, 0);
        }
        /// <summary>
        /// Set once initApp has loaded the saved queue and the conversion log. Later calls,
        /// including those from SignalExternalCommandLineArgs, skip that setup.
        /// </summary>
        private static bool QueueLoaded { get; set; }
        /// <summary>
        /// The culture has to be fixed before any window or resource string is created. An unknown
        /// culture name, or a failure to read the config, falls back to en-US.
        /// </summary>
        public App()
        {
            try
            {
                cultureOverride = new CultureInfo(App.getDefaultLanguage());
            }
            catch
            {
                cultureOverride = new CultureInfo("en-US");
            }
            AppCultureOverride = cultureOverride;
            // Only the UI culture of the startup thread is changed here. Other threads get it when
            // they call returnStatusText.
            Thread.CurrentThread.CurrentUICulture = AppCultureOverride;

            // These reads have no try. Unlike getOEM, an error opening the config file here
            // propagates out of the constructor.
            App.userVersion = App.getUserVersion();
            App.buildVersion = App.getBuildVersion();
            App.copyright = App.getCopyright();
        }
        /// <summary>
        /// Reads defaultLanguage from the appSettings of the config file named in
        /// Settings.configFile, resolved against the application base folder. It returns en-US when
        /// the section or the key is missing.
        /// </summary>
        public static string getDefaultLanguage()
        {
            string file = Converter.Properties.Settings.Default.configFile;
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, file);
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            var appSettings = config.GetSection("appSettings") as AppSettingsSection;
            if (appSettings != null)
            {
                if (appSettings.Settings["defaultLanguage"] != null)
                {
                    return appSettings.Settings["defaultLanguage"].Value;
                }
                else
                {
                    return "en-US";
                }
            }
            else
            {
                return "en-US";
            }
        }
        /// <summary>
        /// Uses the fixed file name "Converter.config" instead of the configured file. A missing
        /// key or section, and any exception, all give the same fixed fallback text.
        /// </summary>
        public static string getOEM()
        {
            string file = "Converter.config";
            try
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, file);
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                var appSettings = config.GetSection("appSettings") as AppSettingsSection;
                if (appSettings != null)
                {
                    if (appSettings.Settings["oem"] != null)
                    {
                        return appSettings.Settings["oem"].Value;
                    }
                    else
                    {
                        return "CALVONOR";
                    }
                }
                else
                {
                    return "CALVONOR";
                }
            }
            catch
            {
                return "CALVONOR";
            }
        }
        /// <summary>
        /// getUserVersion, getBuildVersion and getCopyright follow the same pattern. Each opens the
        /// configured file and returns one appSettings value, or null when it is absent.
        /// </summary>
        public static string getUserVersion()
        {
            string file = Converter.Properties.Settings.Default.configFile;
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, file);
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            var appSettings = config.GetSection("appSettings") as AppSettingsSection;
            if (appSettings != null)
            {
                if (appSettings.Settings["userVersion"] != null)
                {
                    return appSettings.Settings["userVersion"].Value;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        public static string getBuildVersion()
        {
            string file = Converter.Properties.Settings.Default.configFile;
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, file);
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            var appSettings = config.GetSection("appSettings") as AppSettingsSection;
            if (appSettings != null)
            {
                if (appSettings.Settings["buildVersion"] != null)
                {
                    return appSettings.Settings["buildVersion"].Value;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        public static string getCopyright()
        {
            string file = Converter.Properties.Settings.Default.configFile;
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, file);
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            var appSettings = config.GetSection("appSettings") as AppSettingsSection;
            if (appSettings != null)
            {
                if (appSettings.Settings["copyright"] != null)
                {
                    return appSettings.Settings["copyright"].Value;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Maps a status to its localized label from Resources. Any status not listed falls back to
        /// the Queued label.
        /// </summary>
        public static string returnStatusText(ConvertStatus status)
        {
            // Resource lookups follow the UI culture of the current thread. Setting it here keeps
            // labels in the configured language when this is called from a worker thread.
            Thread.CurrentThread.CurrentUICulture = App.AppCultureOverride;
            switch (status)
            {
                case ConvertStatus.Queued:
                    return Converter.Properties.Resources.labelConvertStatusQueued;
                case ConvertStatus.InProgress:
                    return Converter.Properties.Resources.labelConvertStatusInProgress;
                case ConvertStatus.Error:
                    return Converter.Properties.Resources.labelConvertStatusError;
                case ConvertStatus.Stopping:
                    return Converter.Properties.Resources.labelConvertStatusStopping;
                case ConvertStatus.Stopped:
                    return Converter.Properties.Resources.labelConvertStatusStopped;
                case ConvertStatus.MissingInput:
                    return Converter.Properties.Resources.labelConvertStatusMissingInput;
                case ConvertStatus.Finished:
                    return Converter.Properties.Resources.labelConvertStatusFinished;
                case ConvertStatus.DownloadError:
                    return Converter.Properties.Resources.labelConvertStatusDownloadError;
                case ConvertStatus.UploadError:
                    return Converter.Properties.Resources.labelConvertStatusUploadError;
                case ConvertStatus.ConnectionError:
                    return Converter.Properties.Resources.labelConvertStatusConnectionError;
                case ConvertStatus.Warning:
                    return Converter.Properties.Resources.labelConvertStatusWarning;
                case ConvertStatus.Searching:
                    return Converter.Properties.Resources.labelConvertStatusSearching;
                case ConvertStatus.NotConnected:
                    return Converter.Properties.Resources.labelConvertStatusNotConnected;
                default:
                    return Converter.Properties.Resources.labelConvertStatusQueued;
            }
        }
        /// <summary>
        /// The handler is registered before base startup, so exceptions that reach the AppDomain
        /// unhandled later are written to the error log.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast to Exception before it is logged.
            ErrorLogSingleton.Instance.AddExceptionToLogFile((Exception)(e.ExceptionObject));
        }

        /// <summary>
        /// Parses the argument array into Options. WithParsed runs only when the parse succeeds, so
        /// on failure the new Options object is returned and Silent is false.
        /// </summary>
        public static Options GetOptions(string[] argsarray)
        {
            var options = new Options();
            Parser.Default.ParseArguments<Options>(argsarray).WithParsed(o => options = o);
            return options;
        }
        public static Options AppOptions { get; set; }
        [STAThread]
        public static void Main()
        {
            // Only the first instance runs Main's body. When InitializeAsFirstInstance returns
            // false, this process does nothing further.
            if (Microsoft.Shell.SingleInstance<App>.InitializeAsFirstInstance("SlideConverterGUI"))
            {
                // GetCommandLineArgs includes the executable at index 0. That is why initApp looks
                // for the slide or XML path at index 1.
                var argsarray = Environment.GetCommandLineArgs();
                AppOptions = GetOptions(argsarray);
                // load mainwindow
                App app = new App();
                app.InitializeComponent();
                // WPF makes the first Window created in the application its MainWindow. initApp
                // depends on this, because it reaches this window through
                // Application.Current.MainWindow, so the window must exist before initApp is
                // called.
                MainWindow appWindow = new MainWindow();
                appWindow.CancelRecursiveSearch();
                if (!AppOptions.Silent)
                {
                    // initApp runs before app.Run, so the queue and any handed-over work are in
                    // place before the dispatcher starts. In silent mode the window is created but
                    // never shown.
                    initApp(argsarray, AppOptions, true);
                    appWindow.Show();
                }
                else
                {
                    initApp(argsarray, AppOptions, false);
                    appWindow.Hide();
                }
                app.Run();
                // Cleanup runs only after Run returns, that is, once the application has shut
                // down.
                Microsoft.Shell.SingleInstance<App>.Cleanup();
            }
        }

        /// <summary>
        /// The ISingleInstanceApp callback for arguments handed to the running instance. It
        /// re-parses the options and feeds the same initApp path as Main. A visible request also
        /// brings the window forward, while a silent request leaves the window as it is. It always
        /// returns true.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            var argsarray = args.ToArray();
            AppOptions = GetOptions(argsarray);
            if (!AppOptions.Silent)
            {
                initApp(argsarray, AppOptions, true);

                if (this.MainWindow.Visibility == Visibility.Visible)
                {
                    this.MainWindow.Activate();
                }
                else
                {
                    this.MainWindow.Show();
                }
            }
            else
            {
                initApp(argsarray, AppOptions, false);
            }
            return true;
        }

        /// <summary>
        /// args[1] is either a handoff XML or a slide file path. args[0] is the executable. The
        /// saved queue is loaded only once per process, before any external command is added, so
        /// that new commands are appended to it; today's conversion log is loaded with it, for
        /// visible and silent runs alike.
        /// </summary>
        public static void initApp(string[] argsarray, Options options, bool visible)
        {
            MainWindow appWindow = Application.Current.MainWindow as MainWindow;

            // The queue is loaded before any external command is added. An empty log folder is
            // replaced by the Personal folder and saved. Old logs are handled only when
            // MaxAgeOfLogFilesInDays is positive, and the log is loaded only when Logging is on.
            if (!QueueLoaded)
            {
                appWindow.LoadQueue();

                if (Settings.Default.Logfolder == string.Empty)
                {
                    Settings.Default.Logfolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    Settings.Default.Save();
                }

                if (Settings.Default.MaxAgeOfLogFilesInDays > 0)
                {
                    ConversionLog.Instance.UpdateLogFolder(Settings.Default.Logfolder, Settings.Default.MaxAgeOfLogFilesInDays);
                }

                if (Settings.Default.Logging)
                {
                    ConversionLog.Instance.Load();
                }

                QueueLoaded = true;
            }

            if (argsarray.Length >= 2)
            {
                char[] t_InvalidPathChars = Path.GetInvalidPathChars();
                // The invalid-character check runs on the untrimmed argument. Any hit stops
                // initApp with a log entry and no command.
                if (argsarray[1].IndexOfAny(t_InvalidPathChars) != -1)
                {
                    ErrorLogSingleton.Instance.AddStringLogToFile("##### Invalid characters in XML path: {0}", argsarray[1]);
                    return;
                }

                // The trimmed value is written back into the caller's array, and both branches
                // below use it.
                argsarray[1] = argsarray[1].Trim();

                FileInfo inputFile;
                try
                {
                    inputFile = new FileInfo(argsarray[1]);
                }
                catch
                {
                    ErrorLogSingleton.Instance.AddStringLogToFile("##### FileInfo failed on XML path: {0}", argsarray[1]);
                    return;
                }
                // The extension test is case-sensitive. "cases.XML" does not match and goes to the
                // single-file branch as a slide path.
                if (inputFile.Extension == ".xml")
                {
                    try
                    {
                        // A null result means the handoff was unreadable and nothing is queued.
                        // The finally block below still deletes the file.
                        List<Tuple<SlideData, bool, string, string, ConverterService.SlideFormat>> cases = readSlidesXML(inputFile.FullName);
                        if (cases == null)
                        {
                            return;
                        }
                        if (cases.Count > 0)
                        {
                            // The window is switched into the viewer-input layout only when at
                            // least one case has Item2 false. A handoff made only of MIVATIX spots and
                            // whole slides leaves the current input view as it is.
                            if (!(from x in cases where x.Item2 select x).Count().Equals(cases.Count))
                            {
                                // The layout is switched only when an input tree view is still
                                // visible. If the viewer-input layout is already shown, the list
                                // is not cleared, and new CaseViewer entries are added to it.
                                if (appWindow.treeviewInputFolder.Visibility == Visibility.Visible || appWindow.treeviewServerFolder.Visibility == Visibility.Visible)
                                {
                                    appWindow.ClearListFiles();

                                    // Must be initialized before any call to the function itself not from checkbox.
                                    appWindow.InitSelectAll();
                                    appWindow.btnSource.IsThreeState = true;
                                    appWindow.btnSource.IsChecked = null;
                                    appWindow.comboboxInputFormat.SelectedIndex = 0;

                                    appWindow.treeviewInputFolder.Visibility = Visibility.Hidden;
                                    appWindow.treeviewServerFolder.Visibility = Visibility.Hidden;
                                    appWindow.msgCaseViewerInput.Visibility = Visibility.Visible;
                                    appWindow.checkboxDeleteInput.Visibility = Visibility.Hidden;
                                    appWindow.inAperio.Visibility = Visibility.Hidden;
                                    appWindow.inDicom.Visibility = Visibility.Hidden;
                                    appWindow.inHamamatsu.Visibility = Visibility.Hidden;
                                    appWindow.inRocheTiff.Visibility = Visibility.Hidden;
                                    appWindow.inTiff.Visibility = Visibility.Hidden;
                                    appWindow.inImage.Visibility = Visibility.Hidden;
                                }
                            }
                        }

                        // One connection is made for the whole handoff, based only on the first
                        // entry. Username empty attaches by session id, otherwise by server and
                        // user. If the first entry is local, CCH stays null even for later server
                        // entries.
                        ClCHand.wrapper.SeClientConnectionHandler CCH = null;
                        if (cases.Count > 0)
                        {
                            if (cases[0].Item1.inputtype == FileType.FT_SERVER)
                            {
                                if (cases[0].Item1.username == null || cases[0].Item1.username == string.Empty)
                                {
                                    CCH = ConverterService.ConnectionPoolSingleton.Instance.AttachSession(cases[0].Item1.sessionid, cases[0].Item1.servername, cases[0].Item1.secureconnection);
                                }
                                else
                                {
                                    CCH = ConverterService.ConnectionPoolSingleton.Instance.AttachServer(cases[0].Item1.servername, cases[0].Item1.username, cases[0].Item1.secureconnection, cases[0].Item1.sessionid);
                                }
                            }
                        }
                        // Each entry has its own try. A failure logs and moves on to the next
                        // entry, except the Scanner output failure, which returns from initApp.
                        foreach (var @case in cases)
                        {
                            SlideData slidedata = @case.Item1;
                            try
                            {
                                if (slidedata.inputtype == FileType.FT_SERVER)
                                {
                                    if (CCH != null)
                                    {
                                        // A non-zero result clears CCH. Every later server entry
                                        // in this handoff then sees no connection and is queued as
                                        // NotConnected.
                                        int result = ServerSlideHandling.GetSlideAndFolderParams(CCH, slidedata);
                                        if (result != 0)
                                        {
                                            ErrorLogSingleton.Instance.AddStringLogToFile("##### Failed to read slide and folder params for external call.");
                                            CCH = null;
                                        }
                                    }

                                }
                                else
                                {
                                    // Only local entries get the annotation name added to their
                                    // display name. MIVATIX spots had their annotation name
                                    // cleared in readSlidesXML, so they keep the plain name.
                                    if (slidedata.annotationdata != null && slidedata.annotationdata.annotationname != "")
                                    {
                                        slidedata.displayname = slidedata.displayname + " - " + slidedata.annotationdata.annotationname;
                                    }
                                }

                                // CaseViewer entries are only listed for the user to pick. No
                                // command is queued for them here.
                                if (slidedata.caller == CallerApp.CaseViewer)
                                {
                                    appWindow.SetInputFormat(ConverterService.SlideFormat.MRXS);
                                    appWindow.SetOutputFormat((ConverterService.SlideFormat)(Settings.Default.PreferredOutputFormat));
                                    appWindow.listviewFiles.Items.Add(slidedata);

                                    appWindow.Caller = CallerApp.CaseViewer;

                                    if (cases.Count != 0)
                                    {
                                        // The whole list is selected again after each added entry,
                                        // so all CaseViewer entries end up selected.
                                        appWindow.listviewFiles.SelectAll();
                                        appWindow.InitSelectAll();
                                    }
                                }
                                else if (slidedata.caller == CallerApp.MIVATIX)
                                {
                                    Command cmd = new Command
                                    {
                                        ID = appWindow.OrderNumber,
                                        Status = ConvertStatus.Queued,
                                        ProgressText = returnStatusText(ConvertStatus.Queued),
                                        finishedsuccess = false,
                                        InputFormat = ConverterService.SlideFormat.MRXS,
                                        InputType = slidedata.inputtype,
                                        InputSlide = slidedata,
                                        ThumbnailImage = slidedata.thumbnail,
                                        swBarcodeParseRegex = string.Empty
                                    };

                                    // Suppose Personal Connection
                                    if (CCH == null && slidedata.inputtype == FileType.FT_SERVER)
                                    {
                                        cmd.Status = ConvertStatus.NotConnected;
                                        cmd.ProgressText = returnStatusText(cmd.Status);
                                        cmd.InputSlide.username = string.Empty;
                                        cmd.InputSlide.path = (cmd.InputSlide.secureconnection ? "https://" : "http://") + cmd.InputSlide.servername;
                                        cmd.InputSlide.path = cmd.InputSlide.path + " [" + cmd.InputSlide.id + "]";
                                    }

                                    // The output format set here from the MRXS defaults is later
                                    // replaced by loadParameters and finally by Item5 from the
                                    // XML.
                                    cmd.OutputFormat = (ConverterService.SlideFormat)(MrxsInput.Default.MrxsInput_outputformat);

                                    // INPUT SETTINGS
                                    loadParameters(cmd, MrxsInput.Default);
                                    // MIVATIX spots never delete their input, whatever the stored MRXS
                                    // defaults say.
                                    cmd.swDeleteInput = false;

                                    // OUTPUT SETTINGS
                                    if (@case.Item3 != "" && @case.Item4 != "")
                                    {
                                        // Folder and file from the XML are used only when both are
                                        // non-empty. Otherwise the folder loaded from the MRXS
                                        // defaults stays in place.
                                        cmd.OutputFolder = @case.Item3;
                                        cmd.OutputFile = @case.Item4;
                                    }
                                    cmd.OutputFormat = @case.Item5;
                                    appWindow.Caller = CallerApp.MIVATIX;
                                    // The command is added to the queue before
                                    // HandleAutomaticStart is called. Every spot in the handoff
                                    // calls it, each time with true.
                                    appWindow.AddExternalCommand(cmd);
                                    appWindow.HandleAutomaticStart(true);
                                }
                                else if (slidedata.caller == CallerApp.Scanner)
                                {
                                    Command cmd = new Command
                                    {
                                        ID = appWindow.OrderNumber,
                                        Status = ConvertStatus.Queued,
                                        ProgressText = returnStatusText(ConvertStatus.Queued),
                                        finishedsuccess = false,
                                        InputFormat = ConverterService.SlideFormat.MRXS,
                                        InputType = slidedata.inputtype,
                                        InputSlide = slidedata,
                                        ThumbnailImage = slidedata.thumbnail,
                                        swBarcodeParseRegex = string.Empty
                                    };


                                    // Suppose Personal Connection
                                    if (CCH == null && slidedata.inputtype == FileType.FT_SERVER)
                                    {
                                        cmd.Status = ConvertStatus.NotConnected;
                                        cmd.ProgressText = returnStatusText(cmd.Status);
                                        cmd.InputSlide.path = (cmd.InputSlide.secureconnection ? "https://" : "http://") + cmd.InputSlide.servername;
                                        cmd.InputSlide.path = cmd.InputSlide.path + " [" + cmd.InputSlide.id + "]";
                                        // For a Scanner slide queued without a connection, the
                                        // slide id becomes its name, because no server name was
                                        // read for it.
                                        cmd.InputSlide.name = slidedata.id;
                                        if (cmd.InputSlide.username == null) cmd.InputSlide.username = string.Empty;
                                    }

                                    cmd.OutputFormat = (ConverterService.SlideFormat)MrxsInput.Default.MrxsInput_outputformat;

                                    // INPUT SETTINGS
                                    loadParameters(cmd, MrxsInput.Default);
                                    
                                    // OUTPUT SETTINGS
                                    Tuple<bool, int> outputResult = ResolveOutputExternalCall(cmd);
                                    // A failed output resolution returns from initApp, which skips
                                    // all remaining entries. The finally block still deletes the
                                    // XML.
                                    if (!outputResult.Item1)
                                    {
                                        ErrorLogSingleton.Instance.AddStringLogToFile("##### Failed to resolve output for external call.");
                                        return;
                                    }

                                    appWindow.Caller = CallerApp.Scanner;
                                    appWindow.AddExternalCommand(cmd);

                                    // Converting
                                    appWindow.UpdateQueuePostConnection(cmd, false);

                                    // Scanner entries are added, then updated through
                                    // UpdateQueuePostConnection, and only then is
                                    // HandleAutomaticStart called, with false.
                                    appWindow.HandleAutomaticStart(false);
                                }
                            }
                            catch
                            {
                                ErrorLogSingleton.Instance.AddStringLogToFile("##### Creating command for external call failed.");
                            }
                        }
                        // After all entries are processed, the finally block below runs and
                        // removes the handoff file.
                        return;
                    }
                    catch
                    {
                        ErrorLogSingleton.Instance.AddStringLogToFile("##### Processing XML file for external call failed.");
                    }
                    finally
                    {
                        try
                        {
                            // The handoff XML is deleted on every path out of the try, whether it
                            // succeeded, was unreadable or returned early. A failed delete is only
                            // logged.
                            File.Delete(inputFile.FullName);
                        }
                        catch
                        {
                            ErrorLogSingleton.Instance.AddStringLogToFile("##### Deleting XML file for external call failed: {0}", inputFile.FullName);
                        }
                    }
                }
                else
                {
                    // A non-XML argument is treated as one local slide. A null command, from an
                    // unsupported format or unresolved output, queues nothing and logs nothing.
                    Command cmd = addCommandFromArgument(argsarray, appWindow.OrderNumber);

                    if (cmd != null)
                    {
                        var credentialsAttach = new List<Tuple<string, string, bool>>();
                        // AttachServers gets an empty credentials list built just for this call.
                        appWindow.AttachServers(cmd, credentialsAttach);
                        appWindow.AddExternalCommand(cmd);
                        appWindow.RefreshSwitchDelete(cmd);

                        appWindow.Caller = CallerApp.ExternalCommand;

                        if (appWindow.listFilesSelected.Items.Count == 0) //To avoid moving all input files if no files are in the conversion queue.
                        {
                            appWindow.checkboxAllSelected.IsEnabled = false;
                        }
                        else
                        {
                            appWindow.checkboxAllSelected.IsEnabled = true;
                        }
                        // A visible run passes false and a silent run passes true.
                        appWindow.HandleAutomaticStart(!visible);
                    }
                }
            }
        }
    }
}
