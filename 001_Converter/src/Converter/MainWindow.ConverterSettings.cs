/*
 * Walks server folders to queue slide conversions, and turns a Command into settings on a
 * ConverterService.SlideConverter. convertSearchServerSubfolder lists the subfolders of a server
 * folder, builds FolderData for each entry whose fourth rights value is "0", reads its folder
 * parameters and hands it to SlideSearchServer. convertSearchServerSlide lists a folder's content,
 * filters the entries, builds SlideData for each match and passes it to createCommand. Both
 * methods stop early when m_bStopAll is set, and both extend m_strOutputFolder and
 * m_strOutputFolderCorrected only for the duration of one call before restoring them. SetSettings
 * first sets paths and formats, then calls the Set* helpers that fit the input and output formats.
 * The tree view handlers load directories on demand, rebuild the selected path, and drive
 * selection from a given path through the shared lastitem flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using System.Management.Instrumentation;
using System.ComponentModel;
using CommandLine;
using CommandLine.Text;
using System.Runtime.Remoting.Contexts;
using ClCHand.wrapper;
using System.Threading; 
using ConverterInterop;


namespace Converter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false only when m_bStopAll interrupts the loop; otherwise it returns true,
        /// whether or not any slide matched. If the first GetFolderContent call fails, it retries
        /// once on a re-established connection, and throws if that fails too.
        /// </summary>
        private bool convertSearchServerSlide(Command c, FolderData folder, string id)
        {
            // The outputs are typed object because GetFolderContent returns untyped arrays; they
            // are cast to their concrete array types after the call succeeds.
            object ids = null;
            object requestedTags = null;
            object names = null;
            object scanTypes = null;
            object states = null;
            object reserved = null;
            object values = null;
            // These parameter ids select which columns GetFolderContent returns; the later casts
            // of ids, names, scanTypes, states and values depend on this order, so changing the
            // list shifts the meaning of every output.
            int[] Params = { 14, 2001, 2002, 2004, 2007 };

            // A null connection is treated as fatal before any request is made.
            SeClientConnectionHandler conn = GetInputConnection(c);
            if (conn == null)
            {
                throw new Exception("Input Connection Failed");
            }
            try
            {
                conn.GetFolderContent(folder.id, Params, out ids, out requestedTags, out names, out scanTypes, out states, out reserved, out values);
            }
            catch (Exception ex)
            {
                // The failure's HResult, cast to UInt32, is passed to the pool together with the
                // failing connection, before a replacement connection is obtained.
                ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((UInt32)ex.HResult, conn);
                // With a session id the existing session is re-attached; without one, the pooled
                // connection for this server, user and secure flag is removed and a new login is
                // made with the stored password. The full server name, session id and error reason
                // returned by ConnectServer are not used here.
                if (c.InputSlide.sessionid != null)
                    conn = ConverterService.ConnectionPoolSingleton.Instance.AttachSession(c.InputSlide.sessionid, c.InputSlide.servername, c.InputSlide.secureconnection);
                else
                {
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnection(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection);
                    string fullservername, sessionid;
                    ConverterService.ConnectionPool.ConnectionResult errorreason;
                    conn = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.password, c.InputSlide.secureconnection, out fullservername, out sessionid, out errorreason);
                }
                // Both AttachSession and ConnectServer can yield null, so the retry is only
                // attempted on a real connection.
                if (conn == null)
                {
                    throw new Exception("AttachSession or ConnectServer Failed");
                }
                try
                {
                    // This second attempt is the last one; any exception from it is replaced by a
                    // generic "GetFolderContent Failed" exception.
                    conn.GetFolderContent(folder.id, Params, out ids, out requestedTags, out names, out scanTypes, out states, out reserved, out values);
                }
                catch
                {
                    throw new Exception("GetFolderContent Failed");
                }
            }
            // The as-casts give null when the returned type differs. Only slideIds is
            // null-checked, so the other arrays are expected to be present whenever ids is.
            string[] slideIds = ids as string[];
            string[] slideNames = names as string[];
            int[] slideTypes = scanTypes as int[];
            object[,,] slideStates = states as object[,,];
            object[,,] slideValues = values as object[,,];
            if (slideIds != null)
            {
                // The two output-folder fields are extended per slide before createCommand and
                // restored after it. This way each slide's folder is built from the parent folder
                // rather than from the previous slide's folder.
                string saveOutput = m_strOutputFolder;
                string saveOutputCorrected = m_strOutputFolderCorrected;
                // Builds a character class of every character invalid in file names or paths;
                // Regex.Escape keeps characters such as '\\' literal. For example, the name
                // "A:B*C" becomes "A_B_C" in the corrected path.
                string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                var r = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(invalid)));
                // The separator follows the output type: "/" for server output and "\\" otherwise.
                string path = c.OutputType == FileType.FT_SERVER ? "/" : "\\";
                for (int i = 0; i < slideIds.Count(); i++)
                {
                    // The stop flag is checked before each entry; the output fields were already
                    // restored at the end of the previous iteration.
                    if (m_bStopAll)
                        return false;
                    // Only entries whose first type value reads "21" are considered; the index i
                    // is assumed valid for every returned array, so arrays shorter than slideIds
                    // raise IndexOutOfRangeException.
                    if (slideStates[1, 0, i].ToString() == "21")
                    {
                        if (slideTypes[i] == 41 || slideTypes[i] == 45)
                        {
                            // All of these must hold: state [1,0,i] is "21", scan type is 41 or
                            // 45, value [1,0,i] is "121", and the folder's read and write rights
                            // are both exactly 1.
                            if (slideValues[1, 0, i].ToString() == "121" && folder.read == 1 && folder.write == 1)
                            {
                                // The raw slide name is appended here. For example, "C:\out" with
                                // slide "S1" gives "C:\out\S1".
                                m_strOutputFolder = m_strOutputFolder + path + slideNames[i];
                                // Only local output is checked against the disk. If the folder
                                // already exists, AddTimeStamp rewrites the path through the ref
                                // parameter.
                                if (c.OutputType == FileType.FT_LOCAL && Directory.Exists(m_strOutputFolder))
                                {
                                    AddTimeStamp(ref m_strOutputFolder);
                                }

                                // The corrected path uses the sanitized name and gets its own
                                // existence check, so the raw and corrected paths can end up with
                                // different timestamps.
                                m_strOutputFolderCorrected = m_strOutputFolderCorrected + path + r.Replace(slideNames[i], "_");
                                if (c.OutputType == FileType.FT_LOCAL && Directory.Exists(m_strOutputFolderCorrected))
                                {
                                    AddTimeStamp(ref m_strOutputFolderCorrected);
                                }

                                // Connection details and rights are copied from the folder. The
                                // slide path always joins with "/", whatever the output type.
                                SlideData sd = new SlideData();
                                sd.id = slideIds[i];
                                sd.name = slideNames[i];
                                sd.displayname = slideNames[i];
                                sd.inputtype = FileType.FT_SERVER;
                                sd.path = folder.path + "/" + sd.name;
                                sd.servername = folder.servername;
                                sd.secureconnection = folder.secureconnection;
                                sd.username = folder.username;
                                sd.password = folder.password;
                                sd.annotationdata = null;
                                sd.write = folder.write;
                                sd.read = folder.read;
                                sd.save = folder.save;
                                sd.ccdata = new CaseCenterSlideData();
                                // The case values come from slideValues with first index 1: index
                                // 2 is organ, 1 is staining, 3 is description and 4 is barcode. A
                                // null entry makes ToString throw.
                                sd.ccdata.organvalue = slideValues[1, 2, i].ToString();
                                sd.ccdata.stainingvalue = slideValues[1, 1, i].ToString();
                                sd.ccdata.description = slideValues[1, 3, i].ToString();
                                sd.ccdata.barcode = slideValues[1, 4, i].ToString();
                                sd.parentfolder = folder;
                                // createCommand runs while the extended output fields are in
                                // place; they are restored immediately after it returns.
                                createCommand(c, sd, id);
                                m_strOutputFolder = saveOutput;
                                m_strOutputFolderCorrected = saveOutputCorrected;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Lists only the immediate subfolders of the folder (second argument false), with the same
        /// single reconnect-and-retry as convertSearchServerSlide. The reconnect uses c.InputSlide
        /// credentials, while the new FolderData copies its credentials from c.InputServerFolder.
        /// </summary>
        private void convertSearchServerSubfolder(Command c, FolderData folder, string outputserverfolderid)
        {
            // These are untyped out values from GetSubFolderList; they are cast after the call
            // succeeds.
            object ids, names, rights, types, reserved1, reserved2, folderTypes;
            string id = folder.id;
            SeClientConnectionHandler conn = GetInputConnection(c);
            if (conn == null)
            {
                throw new Exception("Input Connection Failed");
            }
            try
            {
                conn.GetSubFolderList(id, false, out ids, out names, out rights, out types, out reserved1, out reserved2, out folderTypes);
            }
            catch (Exception ex)
            {
                // Same recovery sequence as in convertSearchServerSlide: report the HResult to the
                // pool, then re-attach the session or log in again.
                ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((UInt32)ex.HResult, conn);
                if (c.InputSlide.sessionid != null)
                    conn = ConverterService.ConnectionPoolSingleton.Instance.AttachSession(c.InputSlide.sessionid, c.InputSlide.servername, c.InputSlide.secureconnection);
                else
                {
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnection(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection);
                    string fullservername, sessionid;
                    ConverterService.ConnectionPool.ConnectionResult errorreason;
                    conn = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.password, c.InputSlide.secureconnection, out fullservername, out sessionid, out errorreason);
                }
                if (conn == null)
                {
                    throw new Exception("AttachSession or ConnectServer Failed");
                }
                try
                {
                    conn.GetSubFolderList(id, false, out ids, out names, out rights, out types, out reserved1, out reserved2, out folderTypes);
                }
                catch
                {
                    // The second failure ends the method with a generic exception.
                    throw new Exception("GetSubFolderList Failed");
                }
            }
            // Only folderIds is null-checked; the rights, name and type arrays must have at least
            // as many entries, or the loop throws IndexOutOfRangeException.
            string[] folderIds = ids as string[];
            string[] folderNames = names as string[];
            int[] folderTypeIds = folderTypes as int[];
            object[,,] folderRights = rights as object[,,];
            if (folderIds != null)
            {
                for (int i = 0; i < folderIds.Length; i++)
                {
                    if (m_bStopAll)
                        return;
                    // Only entries whose rights value [1,3,i] is "0" are taken, so underdelete is
                    // always 0 for the folders built here.
                    if (folderRights[1, 3, i].ToString() == "0")
                    {
                        FolderData fd = new FolderData();
                        fd.id = folderIds[i].ToString();
                        fd.name = folderNames[i];
                        fd.displayname = folderNames[i];
                        fd.type = (FolderType)folderTypeIds[i];
                        // The rights are parsed with int.Parse, so any non-numeric value throws
                        // FormatException and aborts the whole listing.
                        fd.read = int.Parse(folderRights[1, 0, i].ToString());
                        fd.write = int.Parse(folderRights[1, 1, i].ToString());
                        fd.save = int.Parse(folderRights[1, 2, i].ToString());
                        fd.underdelete = int.Parse(folderRights[1, 3, i].ToString());
                        fd.parent = folder;
                        fd.servername = c.InputServerFolder.servername;
                        fd.username = c.InputServerFolder.username;
                        fd.password = c.InputServerFolder.password;
                        fd.secureconnection = c.InputServerFolder.secureconnection;
                        fd.folderloaded = false;
                        fd.slidesloaded = false;
                        fd.path = folder.path + "/" + fd.name;
                        fd.IsSelected = false;
                        // Together with folderloaded=false, this single FT_NULL child stands in
                        // for contents that have not been loaded yet.
                        fd.Items.Add(new FolderData { type = FolderType.FT_NULL });
                        // serverpath is inherited unchanged, while directorypath grows by "/" plus
                        // the folder name, in the same way as path.
                        fd.serverpath = fd.parent.serverpath;
                        fd.directorypath = fd.parent.directorypath + "/" + fd.name;


                        // This hard cast throws InvalidCastException if the connection does not
                        // implement ISeClientConnectionHandler2.
                        ISeClientConnectionHandler2 conn2 = (ISeClientConnectionHandler2)conn;
                        // Parameters 1 to 8 are requested; only positions 6 and 7 of the returned
                        // row 1 are read below.
                        int[] Params = { 1, 2, 3, 4, 5, 6, 7, 8 };
                        object requestedFolderTags, folderParamValues, folderParamRights;
                        try
                        {
                            conn2.GetFolderParams(fd.id, Params, out requestedFolderTags, out folderParamValues, out folderParamRights);
                        }
                        catch (Exception ex)
                        {
                            // Unlike the listing call, a failure here gets no retry. The pool is
                            // notified and a generic exception ends the method.
                            ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((UInt32)ex.HResult, conn);
                            throw new Exception("GetFolderParams Failed");
                        }
                        conn2 = null;

                        int slidenk;
                        string slidedesc;

                        object[,] folderParams = folderParamValues as object[,];

                        // The value at [1,6] must parse as an int, or a FormatException is thrown.
                        slidenk = int.Parse(folderParams[1, 6].ToString());
                        slidedesc = folderParams[1, 7].ToString();

                        fd.description = slidedesc;

                        // The new folder's hierarchy copies the parent's list and appends its own
                        // entry. The id is computed before Add, so a parent with 2 entries gives
                        // the new entry id 3.
                        fd.folderhierarchy = new List<FolderHierarchy>();
                        fd.folderhierarchy.AddRange(folder.folderhierarchy);
                        fd.folderhierarchy.Add(new FolderHierarchy { id = fd.folderhierarchy.Count + 1, folder = fd });

                        // The output-folder fields are saved before SlideSearchServer and restored
                        // after it, so this subfolder does not leak its path into its siblings.
                        string saveOutput = m_strOutputFolder;
                        string saveOutputCorrected = m_strOutputFolderCorrected;
                        //insert slides if more slides inside subfolder
                        SlideSearchServer(c, fd, outputserverfolderid);
                        m_strOutputFolder = saveOutput;
                        m_strOutputFolderCorrected = saveOutputCorrected;


                    }
                }
            }

        }

        /// <summary>
        /// Copies c.InputFormat to the converter. The NDPI and JPG groups are refined by the
        /// lower-cased file extension: for example, "Slide.VMS" gives ".vms" and selects VMS. Any
        /// extension that is not listed, and any format that is not listed, leaves InputSlideFormat
        /// unchanged.
        /// </summary>
        public void SetConvertInputformat(ConverterService.SlideConverter converter, Command c)
        {
            switch (c.InputFormat)
            {
                case ConverterService.SlideFormat.MRXS:
                    converter.InputSlideFormat = ConverterService.SlideFormat.MRXS;
                    break;
                case ConverterService.SlideFormat.DICOM:
                    converter.InputSlideFormat = ConverterService.SlideFormat.DICOM;
                    break;
                case ConverterService.SlideFormat.SVS:
                    converter.InputSlideFormat = ConverterService.SlideFormat.SVS;
                    break;
                case ConverterService.SlideFormat.NDPI:
                    string extensionndpi = Path.GetExtension(c.InputSlide.path).ToLower();
                    switch (extensionndpi)
                    {
                        case ".ndpi":
                        converter.InputSlideFormat = ConverterService.SlideFormat.NDPI;
                        break;
                        case ".vms":
                        converter.InputSlideFormat = ConverterService.SlideFormat.VMS;
                        break;
                        case ".vmu":
                        converter.InputSlideFormat = ConverterService.SlideFormat.VMU;
                        break;
                        case ".ndpis":
                        converter.InputSlideFormat = ConverterService.SlideFormat.NDPIS;
                        break;
                    }
                    break;
                case ConverterService.SlideFormat.ROCHE:
                    converter.InputSlideFormat = ConverterService.SlideFormat.ROCHE;
                    break;                
                case ConverterService.SlideFormat.TIFF:
                    converter.InputSlideFormat = ConverterService.SlideFormat.TIFF;
                    break;
                case ConverterService.SlideFormat.JPG:
                    // Inside the JPG group, ".tif" and ".tiff" both map to TIFF, and ".png",
                    // ".bmp" and ".jp2" get their own formats.
                    string extensionjpg= Path.GetExtension(c.InputSlide.path).ToLower();
                    switch (extensionjpg)
                    {
                        case ".jpg":
                        converter.InputSlideFormat = ConverterService.SlideFormat.JPG;
                        break;
                        case ".png":
                        converter.InputSlideFormat = ConverterService.SlideFormat.PNG;
                        break;
                        case ".bmp":
                        converter.InputSlideFormat = ConverterService.SlideFormat.BMP;
                        break;
                        case ".jp2":
                        converter.InputSlideFormat = ConverterService.SlideFormat.JP2;
                        break;
                        case ".tif":
                        converter.InputSlideFormat = ConverterService.SlideFormat.TIFF;
                        break;
                        case ".tiff":
                        converter.InputSlideFormat = ConverterService.SlideFormat.TIFF;
                        break;
                    }
                    break;

            }
        }

        /// <summary>
        /// Only MRXS, SVS, ROCHE, TIFF and DICOM are copied; any other output format leaves
        /// OutputSlideFormat as it was.
        /// </summary>
        public void SetConvertOutputformat(ConverterService.SlideConverter converter, Command c)
        {
            switch (c.OutputFormat)
            {
                case ConverterService.SlideFormat.MRXS:
                    converter.OutputSlideFormat = ConverterService.SlideFormat.MRXS;
                    break;
                case ConverterService.SlideFormat.SVS:
                    converter.OutputSlideFormat = ConverterService.SlideFormat.SVS;
                    break;
                case ConverterService.SlideFormat.ROCHE:
                    converter.OutputSlideFormat = ConverterService.SlideFormat.ROCHE;
                    break;
                case ConverterService.SlideFormat.TIFF:
                    converter.OutputSlideFormat = ConverterService.SlideFormat.TIFF;
                    break;
                case ConverterService.SlideFormat.DICOM:
                    converter.OutputSlideFormat = ConverterService.SlideFormat.DICOM;
                    break;
            }
        }

        public void SetConvertTiffCompression(ConverterService.SlideConverter converter, Command c)
        {
            // The compression type changes only when swTiffCompressionChange is set, and the
            // factor is copied only for type 3. UseEnhancedColors is forced to true in every case.
            if (c.swTiffCompressionChange)
            {
                converter.OutputCompressionType = c.swTiffCompressionType;
                if (c.swTiffCompressionType == 3)
                    converter.OutputCompressionFactor = c.swTiffCompressionRate;
            }
            converter.UseEnhancedColors = true;
        }

        public void SetConvertMrxsCompression(ConverterService.SlideConverter converter, Command c)
        {
            // When swAlwaysJpegInMrxsOutput is set, this forces compression type 3 and takes the
            // factor from the MRXS-specific JPEG rate. When the switch is off, nothing is changed.
            if (c.swAlwaysJpegInMrxsOutput)
            {
                converter.AlwaysJpegInMrxsOutput = true;
                converter.OutputCompressionType = 3; // jpg with quality
                converter.OutputCompressionFactor = c.swJpegInMrxsCompressionRate;
            }
        }

        public void SetConvertTiledTiffCompression(ConverterService.SlideConverter converter, Command c)
        {
            {
                // The mode is always copied. Here a mode of 0, not 3, is the case that also copies
                // the compression factor.
                converter.TiledTiffOutputCompressionMode = c.swTiledTiffCompressionType;
                if (c.swTiledTiffCompressionType == 0)
                    converter.OutputCompressionFactor = c.swTiledTiffCompressionRate;
            }
            // RGB tiles are written for every colour setting except 1.
            converter.TiledTiffWriteRGBTiles = ((c.swTiledTiffColor == 1) ? false : true);
        }

        public void SetConvertTiffType(ConverterService.SlideConverter converter, Command c)
        {
            converter.TiffType = c.swTiffType;
        }

        public void SetConvertTiffZeroBasedIndex(ConverterService.SlideConverter converter, Command c)
        {
            converter.TiledTiffUseZeroBasedIndexInNames = c.swTiffZeroBasedIndex;
        }

        public void SetConvertTiffWritePseudoColorizedTiles(ConverterService.SlideConverter converter, Command c)
        {
            // Only a generation value of 0 turns enhanced colours off. SetSettings calls this only
            // for TIFF output, so it does not overlap with SetConvertTiffCompression.
            converter.UseEnhancedColors = ((c.swTiledTiffFileGeneration == 0) ? false : true);
        }

        public void SetConvertHamamatsuColor(ConverterService.SlideConverter converter, Command c)
        {
            // The NDPI brightness, contrast and gamma values are passed through unchanged;
            // SetSettings calls this only for NDPI input.
            converter.Brightness = c.swHamaBrightness;
            converter.Contrast = c.swHamaContrast;
            converter.Gamma = c.swHamaGamma;
        }

        public void SetConvertMultithread(ConverterService.SlideConverter converter, Command c)
        {
            // Priority is reset to 0 here; SetSettings then calls SetConvertThreadPriority, so
            // that call must stay after this one to take effect.
            converter.ThreadPriority = 0;
            converter.MaxNumberOfThreads = m_nMaxNrOfThreads;
            converter.NumberOfWorkingThreads = m_nCurNrOfWorkingThreads;
        }

        public void SetConvertThreadPriority(ConverterService.SlideConverter converter, int value)
        {
            converter.ThreadPriority = value;

        }
        /// <summary>
        /// This overload is chosen by its bool argument and sets only the MultiThreadedProcessing
        /// flag; SetSettings uses the Command overload instead.
        /// </summary>
        public void SetConvertMultithread(ConverterService.SlideConverter converter, bool value)
        {
            converter.MultiThreadedProcessing = value;
        }

        /// <summary>
        /// Overwrites the working-thread count that SetConvertMultithread(converter, c) took from
        /// m_nCurNrOfWorkingThreads.
        /// </summary>
        public void SetConvertThreadCount(ConverterService.SlideConverter converter, int value)
        {
            converter.NumberOfWorkingThreads = value;
        }

        public void SetConvertResolution(ConverterService.SlideConverter converter, Command c)
        {
            // SetSettings applies the X and Y resolution only for JPG or TIFF input.
            converter.ResolutionX = c.swXResolution;
            converter.ResolutionY = c.swYResolution;
        }

        public void SetConvertOther(ConverterService.SlideConverter converter, Command c)
        {
            // Rotation is set to 90 only for SVS or NDPI input with swRotate. Both this flag and
            // the anonymize and transfer flags below are only ever set to true here, never
            // cleared.
            if (c.InputFormat == ConverterService.SlideFormat.SVS || c.InputFormat == ConverterService.SlideFormat.NDPI)
            {
                if (c.swRotate)
                    converter.Rotation = 90;
            }

            // Anonymizing is allowed only when both input and output formats are among MRXS, SVS,
            // NDPI and DICOM.
            if ((c.InputFormat == ConverterService.SlideFormat.MRXS || c.InputFormat == ConverterService.SlideFormat.SVS || c.InputFormat == ConverterService.SlideFormat.NDPI || c.InputFormat == ConverterService.SlideFormat.DICOM) &&
                (c.OutputFormat == ConverterService.SlideFormat.MRXS || c.OutputFormat == ConverterService.SlideFormat.SVS || c.OutputFormat == ConverterService.SlideFormat.NDPI || c.OutputFormat == ConverterService.SlideFormat.DICOM))
            {
                if (c.swAnonymizeSlide)
                    converter.AnonymizeSlide = true;
            }

            if (c.swTransferOnly)
                converter.SlideTransferOnly = true;

            // The thumbnail is copied as given, and ThumbnailImageFillClientArea is always set to
            // true.
            converter.ThumbnailImage = c.ThumbnailImage;

            converter.ThumbnailImageFillClientArea = true;
        }

        public void SetConvertDicom(ConverterService.SlideConverter converter, Command c)
        {
            converter.DicomMaxAllowedOpticalPathReferencesPerFrameNumber = c.swDicomOpticalPath;
            converter.DicomMaxFrameNumberPerConcatenationInstance = c.swDicomMaxFrame;
            converter.DicomUseBasicOffsetTable = c.swDicomBasicOffset;
            // swDicomUtcBias is multiplied by 60, so a value of 2 gives 120.
            converter.DicomUTCBiasInMinutes = c.swDicomUtcBias * 60;
            converter.DicomPixelSizeAccuracyInDecimalDigits = c.swDicomPixelAcc;
            converter.DicomXYOffsetAccuracyInDecimalDigits = c.swDicomXYAcc;
            converter.DicomZOffsetAccuracyInDecimalDigits = c.swDicomDepthAcc;
            converter.DicomPlanePositionIsShared = c.swDicomPlanePos;
            converter.DicomOpticalPathIdentificationIsShared = c.swDicomOpticalRef;
            converter.DicomTilePoolSize = c.swDicomTilePool;
        }

        /// <summary>
        /// Expects annotationdata to be set; SetSettings calls it only in that case. Any type other
        /// than CIRCLE is sent as a polygon.
        /// </summary>
        public void SetConvertExportAnnotationPerSlide(ConverterService.SlideConverter converter, Command c)
        {
            converter.SetAnnotation(
                (c.InputSlide.annotationdata.type == AnnotationType.CIRCLE ? ConverterService.SlideConverter.AnnotationType.Circle : ConverterService.SlideConverter.AnnotationType.Polygon),
                c.InputSlide.annotationdata.annotationname,
                c.InputSlide.annotationdata.annotationid,
                c.InputSlide.annotationdata.annotationcoords);
        }

        public void SetConvertArchiveAnnotations(ConverterService.SlideConverter converter, Command c)
        {
            // SetSettings enables this only for MRXS to MRXS conversion with no per-slide
            // annotation, which keeps it exclusive with SetConvertExportAnnotationPerSlide.
            converter.ArchiveAnnotations = c.swArchiveAnnotations;
        }

        public void SetExportAnnotationMetadata(ConverterService.SlideConverter converter, Command c)
        {
            // SetSettings calls this only for MRXS input with the switch already true.
            converter.ExportAnnotationMetadata = c.swExportAnnotationMetadata;
        }

        public void SetConvertZoomlevelResolution(ConverterService.SlideConverter converter, Command c)
        {
            // The selected zoom level is copied unchanged; SetSettings calls this only for TIFF
            // output.
            converter.TiledTiffSelectedZoomLevel = c.swZoomlevelResolution;
        }

        public void SetConvertOutputTileSize(ConverterService.SlideConverter converter, Command c)
        {
            // Tiles are square: one size is used for both width and height. SetSettings applies it
            // only for MRXS to DICOM conversion.
            converter.OutputTileWidth = c.swOutputTileSize;
            converter.OutputTileHeight = c.swOutputTileSize;
        }

        /// <summary>
        /// Fills the converter from c in a fixed order: the MRXS flag, input, output, formats, and
        /// then the format-dependent helpers. A missing local MRXS input directory sets c.Status to
        /// MissingInput and returns before anything else is set.
        /// </summary>
        public void SetSettings(ConverterService.SlideConverter converter, Command c)
        {

            // The MRXS file is generated only for MRXS output written locally.
            converter.GenerateMRXSFile = (c.OutputFormat == ConverterService.SlideFormat.MRXS && c.OutputType == FileType.FT_LOCAL) ? true : false;

            #region Input
            if (c.InputType == FileType.FT_LOCAL)
            {
                if (c.InputFormat != ConverterService.SlideFormat.MRXS)
                {
                    converter.InputSlidePath = c.InputSlide.path;
                }
                else
                {
                    // Local MRXS input is a directory. It is opened read-only into m_slideInput,
                    // which then becomes the converter's input slide.
                    if (Directory.Exists(c.InputSlide.path))
                    {
                        m_slideInput = new SlideIOModuleInterface.wrapper.SeSlideInOutClass();
                        var result = m_slideInput.OpenSlide(c.InputSlide.path, SlideIOModuleInterface.wrapper.CSeSlideOpenMode.SEOM_READ);
                        converter.InputSlidePath = c.InputSlide.path;
                        converter.InputSlide = m_slideInput;
                    }
                    else
                    {
                        c.Status = ConvertStatus.MissingInput;
                        return;
                    }
                }

            }
            else if (c.InputType == FileType.FT_SERVER)
            {
                string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                var r = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(invalid)));
                // For server input the path is only the slide name with invalid characters
                // replaced by "_", and the input slide is whatever m_slideInput currently holds;
                // this method does not create it.
                converter.InputSlidePath = r.Replace(c.InputSlide.name, "_");

                converter.InputSlide = m_slideInput;
            }

            #endregion

            #region Output
            string foutput = c.OutputFile;

            if (c.OutputType == FileType.FT_LOCAL)
            {
                if (c.OutputFormat != ConverterService.SlideFormat.MRXS)
                {
                    converter.OutputSlidePath = foutput;
                }
                else
                {
                    // The slide name is the last path component; a path ending in a separator
                    // gives "" and falls back to "Default". Each call creates the slide under a
                    // fresh GUID in braces.
                    string slidename = Path.GetFileName(foutput);
                    if (slidename == string.Empty) slidename = "Default";
                    m_slideOutput = new SlideIOModuleInterface.wrapper.SeSlideInOutClass();
                    m_slideOutput.CreateSlide(foutput, "{" + Guid.NewGuid().ToString() + "}", slidename, "Default", 0, 0);
                    converter.OutputSlidePath = foutput;
                    converter.OutputSlide = m_slideOutput;
                }
            }
            else if (c.OutputType == FileType.FT_SERVER)
            {
                // Server output uses the server folder path and the existing m_slideOutput field.
                converter.OutputSlidePath = c.OutputServerFolder.path;
                converter.OutputSlide = m_slideOutput;
            }

            #endregion

            // Formats are set before the format-specific helpers run.
            SetConvertInputformat(converter, c);
            SetConvertOutputformat(converter, c);

            if (c.InputFormat == ConverterService.SlideFormat.NDPI)
            {
                SetConvertHamamatsuColor(converter, c);
            }

            if ((c.OutputFormat == ConverterService.SlideFormat.SVS || c.OutputFormat == ConverterService.SlideFormat.ROCHE))
            {
                SetConvertTiffCompression(converter, c);
            }

            if (c.OutputFormat == ConverterService.SlideFormat.MRXS)
            {
                SetConvertMrxsCompression(converter, c);
            }

            if (c.OutputFormat == ConverterService.SlideFormat.TIFF)
            {
                SetConvertTiffType(converter, c);
                SetConvertTiffZeroBasedIndex(converter, c);
                SetConvertTiledTiffCompression(converter, c);
                SetConvertZoomlevelResolution(converter, c);
                SetConvertTiffWritePseudoColorizedTiles(converter, c);
            }

            if (c.InputFormat == ConverterService.SlideFormat.JPG || c.InputFormat == ConverterService.SlideFormat.TIFF)
            {
                SetConvertResolution(converter, c);
            }

            // SetConvertThreadPriority must follow SetConvertMultithread, which resets the
            // priority to 0.
            SetConvertMultithread(converter, c);
            SetConvertThreadPriority(converter, m_nThreadPriority);
            SetConvertOther(converter, c);

            if (c.OutputFormat == ConverterService.SlideFormat.DICOM)
            {
                SetConvertDicom(converter, c);
            }

            // Archiving needs MRXS input and output, the switch on, and no per-slide annotation;
            // the annotationdata != null case is handled separately below.
            if (c.InputFormat == ConverterService.SlideFormat.MRXS && c.OutputFormat == ConverterService.SlideFormat.MRXS && c.swArchiveAnnotations && c.InputSlide.annotationdata == null)
            {
                SetConvertArchiveAnnotations(converter, c);
            }

            if (c.InputFormat == ConverterService.SlideFormat.MRXS && c.swExportAnnotationMetadata)
            {
                SetExportAnnotationMetadata(converter, c);
            }

            if (c.InputFormat == ConverterService.SlideFormat.MRXS && c.InputSlide.annotationdata != null)
            {
                SetConvertExportAnnotationPerSlide(converter, c);
            }

            if (c.InputFormat == ConverterService.SlideFormat.MRXS && c.OutputFormat == ConverterService.SlideFormat.DICOM)
            {
                SetConvertOutputTileSize(converter, c);
            }
        }

        /// <summary>
        /// Returns true only if no command in m_Commands with the same input type and the same
        /// input (path or id, compared case-insensitively) is unfinished. If c itself is in the
        /// list and not Finished, it blocks itself. Any input type other than local or server
        /// returns false.
        /// </summary>
        public bool CheckIfCanDelete(Command c)
        {
            bool res = false;
            if (c.InputType == FileType.FT_LOCAL)
            {
                if (m_Commands.Where(x => x.InputType == c.InputType && x.InputSlide.path.ToLower() == c.InputSlide.path.ToLower() && x.Status != ConvertStatus.Finished).ToList().Count == 0)
                {
                    res = true;
                }
                else
                {
                    res = false;
                }
            }
            else if (c.InputType == FileType.FT_SERVER)
            {
                if (m_Commands.Where(x => x.InputType == c.InputType && x.InputSlide.id.ToLower() == c.InputSlide.id.ToLower() && x.Status != ConvertStatus.Finished).ToList().Count == 0)
                {
                    res = true;
                }
                else
                {
                    res = false;
                }
            }
            return res;
        }

        #region TreeViewExpand
        /// <summary>
        /// Loads the children of an item on demand. The item is filled only if its sole child is a
        /// string placeholder, which it then replaces with the item's subdirectories.
        /// </summary>
        public void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            //get TreeViewItem
            TreeViewItem item = e.Source as TreeViewItem;

            //check if it's empty
            if ((item.Items.Count == 1) && (item.Items[0] is string))
            {
                // The placeholder is removed before the directories are read. If enumeration
                // throws, the exception is swallowed and the item stays empty.
                item.Items.Clear();

                DirectoryInfo di = null;
                if (item.Tag is DriveInfo)
                {
                    di = (item.Tag as DriveInfo).RootDirectory;
                }
                if (item.Tag is DirectoryInfo)
                {
                    di = item.Tag as DirectoryInfo;
                }

                try
                {
                    // Directories that contain Slidedat.ini are skipped.
                    foreach (var dir in di.GetDirectories())
                    {
                        //Check if folder includes Slidedat.ini, if yes, it's a mirax slide and shouldn't be added
                        if (!File.Exists(Path.Combine(dir.FullName, "Slidedat.ini")))
                        {
                            item.Items.Add(m_TreeClass.CreateTreeItem(dir));
                        }
                    }
                    //Sort alphabetically
                    item.Items.SortDescriptions.Clear();
                    // Children are sorted by their Header property in ascending order.
                    item.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
                }
                catch
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// Full path
        /// </summary>
        public string SelectedItemFullPath { get; set; }

        /// <summary>
        /// Rebuilds the full path by walking from the selected item up to the root. For C:\ &gt;
        /// Data &gt; Slides it builds "Slides", then "Data\Slides", then "C:\Data\Slides". No
        /// separator is added after a header that already contains "\\", such as the drive root.
        /// </summary>
        private void treeTest_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem tvi = (TreeViewItem)((TreeView)sender).SelectedItem;

            if (tvi == null)
                return;

            //Create selected item path in a loop
            SelectedItemFullPath = "";
            string temp = "";
            string backSlash = "";

            while (true)
            {
                temp = tvi.Header.ToString();
                if (temp.Contains("\\"))
                    backSlash = "";
                SelectedItemFullPath = temp + backSlash + SelectedItemFullPath;
                // The walk stops at the item whose parent is the TreeView itself, so that root
                // header is the last one prepended.
                if (tvi.Parent.GetType().Equals(typeof(TreeView)))
                    break;
                tvi = (TreeViewItem)tvi.Parent;
                backSlash = "\\";
            }

            // Every selection clears the file list, becomes the input folder and cancels any
            // recursive search.
            ClearListFiles();

            //set input folder
            string str = SelectedItemFullPath;
            m_strInputFolder = str;

            CancelRecursiveSearch();

            // Filtering runs only when a format is selected and lastitem is true. While
            // selectFolder is on an intermediate component, lastitem is false, so only the final
            // folder is filtered.
            if (comboboxInputFormat.SelectedValue != null && lastitem == true)
            {
                FilterInput(GetInputFormat(), str);
            }
            
            InitSelectAll();

            // The chosen folder is saved to the application settings on every selection.
            Converter.Properties.Settings.Default.LastFolder = str;
            Converter.Properties.Settings.Default.Save();
        }
        #region selectFolder
        //Receives slide path and goes to that folder
        public void selectFolder(string path)
        {
            // Selects and expands the tree item for each path component in turn. Setting
            // IsSelected runs the selection handler, and setting IsExpanded raises the item's
            // Expanded event before the search moves into its children.
            TreeView treeView = treeviewInputFolder;
            ItemCollection itemCollection = treeView.Items;
            lastitem = false;
            string[] aPath = path.Split(Path.DirectorySeparatorChar);
            // The drive component gets "\\" appended so it matches a root header such as "C:\".
            aPath[0] = aPath[0] + "\\";
            int i = 0;
            foreach (string iString in aPath)
            {
                // lastitem is true for the final component, and also when the next one is empty
                // because of a trailing separator. For "C:\Data\" it is already true at "Data";
                // the trailing "" then matches no header.
                if (aPath.Length - 1 == i || aPath[i + 1] == "")
                {
                    lastitem = true;
                }
                else
                    lastitem = false;
                foreach (TreeViewItem tItem in itemCollection)
                {
                    // Headers are compared case-sensitively, so a component whose case differs
                    // from the tree leaves the search at the current level.
                    if (tItem.Header.ToString() == iString)
                    {
                        tItem.IsSelected = true;
                        tItem.IsExpanded = true;
                        itemCollection = tItem.Items;
                    }
                }
                i++;
            }
        }
        #endregion
    }
}
