/*
 * Runs the main window's conversion queue. StartConversion either starts or stops the queue; when
 * starting, it takes the first command and passes it to StartConvertingSlide or ConvertNext.
 * StartConvertingSlide resets the command and rebuilds the converter and both background workers
 * through InitConverter. It then resolves server-side input and output names and starts either the
 * folder lister or the slide converter worker. InitUpload opens the connections, collects barcode,
 * organ, staining, description and scanner parameters into a key/value table, and creates the
 * output slide, so the command ends up holding the new slide's id and path. The failure paths
 * shown set a status and error message on the command and return false.
 */
using ClCHand.wrapper;
using Converter.Properties;
using SlideConverter2Interface.wrapper;
using SlideIOModuleInterface.wrapper;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ConverterInterop;
using ConverterService;
using static ConverterInterop.GeneralUtils;
using Forms = System.Windows.Forms;
using System.Windows.Interop;

namespace Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilt by InitConverter for every slide, so progress and result callbacks are always
        /// tied to the slide now starting.
        /// </summary>
        private SlideConverter m_SlideConverter;

        /// <summary>
        /// Runs single-slide conversions; InitConverter replaces it for every slide, so it is never
        /// busy when RunWorkerAsync is called on it.
        /// </summary>
        private System.ComponentModel.BackgroundWorker m_bwConvert;
        /// <summary>
        /// Runs folder additions (commands with isFolderAdd); InitConverter recreates it together
        /// with the convert worker.
        /// </summary>
        private System.ComponentModel.BackgroundWorker m_bwLister;
        
        /// <summary>
        /// Command at the head of the queue; InitUpload copies an InitError into it as well as into
        /// the command it was given.
        /// </summary>
        private Command m_cmdCurrent;

        /// <summary>
        /// Last status set by StartConvertingSlide: InProgress when a slide starts, Error when
        /// preparation fails.
        /// </summary>
        private ConvertStatus m_eStatus;
          
        private bool m_bStopAll;

        /// <summary>
        /// Decides whether StartConversion starts the queue or stops it; it is set before the
        /// empty-queue check and cleared again if there is nothing to do.
        /// </summary>
        public bool m_bIsConverting;

        private bool m_bIsClose;
        private bool m_bIsConnectionError;
        
        /// <summary>
        /// Filled from the thread slider's maximum each time a slide starts.
        /// </summary>
        private int m_nMaxNrOfThreads;
        /// <summary>
        /// Filled from the thread slider's current value each time a slide starts.
        /// </summary>
        private int m_nCurNrOfWorkingThreads;
        private int m_nThreadPriority;

        /// <summary>
        /// Already-open input slide; InitUpload reads the scanner hardware id from it for server
        /// MRXS input instead of opening the slide again.
        /// </summary>
        private SeSlideInOut m_slideInput;
        /// <summary>
        /// Output slide handle returned by CreateSlide in InitUpload.
        /// </summary>
        private SeSlideInOut m_slideOutput;

        /// <summary>
        /// Id of the slide created by CreateSlide, written through its out parameter; InitUpload
        /// clears it first.
        /// </summary>
        private String m_strOutputSlideID;
        private String m_strOutputFolder;
        private String m_strOutputFolderCorrected;

        public bool lastitem;

        public ServerTreeClass m_ServerTree;

        public FolderData m_SelectedServerOutputFolder;

        public ServerConnection m_connectionSelectedOutput;
        public ServerConnection m_connectionSelectedInput;
        public bool m_bIsAutoStart;
        public bool m_bIsEdit;

        private void InitConverter()
        {
            // The converter reports progress, messages, success, stop and results only through
            // these callbacks into the window.
            this.m_SlideConverter = new SlideConverter
            {
                ProgressAction = OnProgressChanged,
                MessageAction = OnConverterMessage,
                ConversionSuccessfulAction = OnConversionSuccessful,
                ConversionStoppedAction = OnConversionStopped,
                ConversionResultAction = OnConversionResult
            };

            // BackgroundWorker captures the current synchronization context when RunWorkerAsync is
            // called, so installing one here sends ProgressChanged and RunWorkerCompleted back to
            // this thread rather than to a pool thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());

            // New worker instances mean the handlers below are attached once per worker; reusing
            // old workers would stack handlers on every slide.
            m_bwConvert = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            m_bwConvert.DoWork += new DoWorkEventHandler(bwConvert_DoWork);
            m_bwConvert.ProgressChanged += new ProgressChangedEventHandler(bwConvert_ProgressChanged);
            m_bwConvert.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwConvert_RunWorkerCompleted);
            m_bwLister = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            m_bwLister.DoWork += new DoWorkEventHandler(bwLister_DoWork);
            m_bwLister.ProgressChanged += new ProgressChangedEventHandler(bwLister_ProgressChanged);
            m_bwLister.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwLister_RunWorkerCompleted);
        }

        private void btnStopCom_Click(object sender, RoutedEventArgs e)
        {
            StopAllConversions();
        }

        private void btnRunCom_Click(object sender, RoutedEventArgs e)
        {
            StartConversion();
        }

        /// <summary>
        /// Works as a toggle: the first call starts the queue at its first command, and a call
        /// while converting stops everything and disables the button until the stop completes.
        /// </summary>
        public void StartConversion()
        {
            if (m_bIsConverting == false)
            {
                m_bIsConverting = true;

                // The overall progress is reset before the empty check, so an empty queue still
                // shows "0/0"; with nothing to convert the queue stays idle.
                progressAllValue.Value = 0;
                progressAllValue.Maximum = m_Commands.Count();
                progressAllValue.Tag = 0 + "/" + m_Commands.Count();

                if (m_Commands.Count == 0)
                {
                    m_bIsConverting = false;
                    return;
                }

                // Only the head of the queue is inspected here; moving on to later commands is
                // left to ConvertNext.
                m_cmdCurrent = m_Commands[0];
                // Clears any stop request left from an earlier run, so the new run is not cut
                // short at once.
                m_bStopAll = false;

                //change conversion button item to "Stop"
                var assembly = GetType().Assembly;
                var assemblyName = assembly.GetName().Name;
                string src = String.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/Buttons/stop.png");
                startButtonImage.Source = new BitmapImage(new Uri(src));
                startButtonText.Text = Converter.Properties.Resources.labelButtonStopConverting;

                if ((m_cmdCurrent.Status != ConvertStatus.Finished)//this check is important to avoid double converting!!!!!(convert finished slides also)
                    && (m_cmdCurrent.Status != ConvertStatus.NotConnected)
                    && (m_cmdCurrent.Status != ConvertStatus.Warning))
                {
                    // With auto start on, a first command that is not Queued is passed to
                    // ConvertNext; a Queued one is started directly, as ConvertNext does.
                    if ((m_bIsAutoStart == true) && (m_cmdCurrent.Status != ConvertStatus.Queued))
                    {
                        ConvertNext(0);
                    }
                    else
                    {
                        StartConvertingSlide(m_cmdCurrent);
                    }
                }
                else
                {
                    // A first command that already finished, could not connect or ended with a
                    // warning is not converted again; ConvertNext decides what runs next.
                    ConvertNext(0);
                }
            }
            else
            {
                StopAllConversions();
                btnStartStopConversion.IsEnabled = false;
            }
        }

        /// <summary>
        /// Prepares one command and starts its background work; it returns false when the server
        /// lookups or output resolution fail, and in that case CleanupConvert runs and no worker is
        /// started.
        /// </summary>
        public bool StartConvertingSlide(Command c)
        {
            //renew conversion
            m_eStatus = ConvertStatus.InProgress;
            // Clears the error text, subfolder count and progress so a command that is run again
            // starts from a clean state.
            c.errormessage = string.Empty;
            c.Status = m_eStatus;
            c.subfoldercount = 0;
            c.Progress = 0;
            // Creates a new converter and new workers before the slide is dispatched at the end of
            // this method.
            InitConverter();
            c.conversionStart = DateTime.Now;
            c.ProgressText = App.returnStatusText(m_eStatus);

            //using an observable collection for commands instead of using command list as converter thread progress total
            progressAllValue.Maximum = m_Commands.Count();

            InitDeleteButton();

            // The thread settings are read again for each slide, so slider changes take effect
            // from the next slide on.
            m_nMaxNrOfThreads = (int)sliderThreadNumber.Maximum;
            m_nCurNrOfWorkingThreads = (int)sliderThreadNumber.Value;
            m_nThreadPriority = (int)sliderThreadPriority.Value;

            progressContent.Visibility = Visibility.Visible;

            // Connections are checked before the input handler is fetched below.
            CheckConnections(c);

            // MIVATIX callers skip all server lookups and output renaming and go straight to the
            // workers.
            if (c.InputSlide.caller != CallerApp.MIVATIX)
            {
                // Init client connection if needed
                SeClientConnectionHandler inputConnection = GetInputConnection(c);

                // Server lookups happen only for server input that has an open connection; with no
                // connection this block is skipped and the code goes on to output resolution.
                if ((c.InputType == FileType.FT_SERVER) && (inputConnection != null))
                {
                    bool infoSuccess = false;

                    if (c.isFolderAdd)
                    {
                        int returnType;
                        // A folder addition asks the server for the folder's default data and
                        // copies its path and names into the command's input folder.
                        var def = ServerSlideHandling.GetDefaultFolder(
                            c.InputServerFolder.servername,
                            c.InputServerFolder.secureconnection,
                            c.InputServerFolder.username,
                            c.InputServerFolder.password,
                            c.InputServerFolder.id,
                            c.InputServerFolder.sessionid,
                            out returnType);
                        if (def != null)
                        {
                            c.InputServerFolder.directorypath = def.directorypath;
                            c.InputServerFolder.displayname = def.displayname;
                            c.InputServerFolder.name = def.name;
                            c.InputServerFolder.path = def.path;
                            //add folder specific parts
                            string separator = (c.OutputType == FileType.FT_LOCAL) ? "\\" : "/";
                            // Marks the output as a whole folder; e.g. a local OutputFolder
                            // "C:\out" and folder name "Case1" give "C:\out\Case1[...]", while a
                            // server output uses "/" instead.
                            c.OutputFile = c.OutputFolder + separator + def.name + "[...]";
                            infoSuccess = true;
                        }
                        if (!infoSuccess)
                        {
                            c.Status = ConvertStatus.Error;
                            c.errormessage = App.returnStatusText(ConvertStatus.DownloadError);
                        }
                    }
                    else
                    {
                        // A single slide loads its slide and folder parameters, and an HRESULT of
                        // 0 is the only success.
                        int hresult = ServerSlideHandling.GetSlideAndFolderParams(inputConnection, c.InputSlide);
                        infoSuccess = hresult == 0;
                        if (!infoSuccess)
                        {
                            // An expired or missing connection slot is reported as NotConnected,
                            // not as an error, so the command can be told apart from real download
                            // failures.
                            if (ConnectionPoolSingleton.Instance.IsHResultSlotExpiredOrDoesNotExist((uint)hresult))
                            {
                                c.Status = ConvertStatus.NotConnected;
                                c.errormessage = App.returnStatusText(c.Status);
                            }
                            else
                            {
                                string message = null;
                                GeneralUtils.FormatErrorMessage(hresult, ref message);
                                c.Status = ConvertStatus.Error;
                                // The HRESULT is added as eight hex digits, e.g. -1 becomes
                                // "(0xFFFFFFFF)"; the generic download text is used when no system
                                // message is found.
                                c.errormessage = ((message ?? App.returnStatusText(ConvertStatus.DownloadError)) + "\n(0x" + hresult.ToString("X8")+")");
                            }
                        }
                    }

                    if (!infoSuccess)
                    {
                        c.finishedsuccess = false;
                        m_eStatus = ConvertStatus.Error;
                        CleanupConvert(c);
                        return false;
                    }
                }

                // Item1 reports success and Item2 carries the HRESULT; a failure only stops the
                // slide when one side is a server, so a failed result with local input and output
                // goes on as normal.
                var res = App.ResolveOutputExternalCall(c);
                if (!res.Item1)
                {
                    // Check for logged out credentials of input side
                    if (c.InputType == FileType.FT_SERVER || c.OutputType == FileType.FT_SERVER)
                    {
                        if (ConnectionPoolSingleton.Instance.IsHResultSlotExpiredOrDoesNotExist((uint)res.Item2))
                        {
                            c.Status = ConvertStatus.NotConnected;
                            c.errormessage = App.returnStatusText(c.Status);
                        }
                        else
                        {
                            string message = null;
                            GeneralUtils.FormatErrorMessage(res.Item2, ref message);
                            c.Status = ConvertStatus.Error;
                            // The system message is used only for a nonzero HRESULT; otherwise the
                            // generic upload error text is shown before the hex code.
                            c.errormessage = ((message != null && res.Item2 != 0) ? message : App.returnStatusText(ConvertStatus.UploadError)) + "\n(0x" + res.Item2.ToString("X8") + ")";
                        }
                        c.ProgressText = App.returnStatusText(c.Status);
                        c.finishedsuccess = false;
                        m_eStatus = ConvertStatus.Error;
                        CleanupConvert(c);
                        return false;
                    }
                }
                // Manipulate output for barcode parse
                if (c.InputType == FileType.FT_SERVER)
                {
                    if (c.OutputType == FileType.FT_LOCAL)
                    {
                        // Builds one regex character class from all invalid file-name and path
                        // characters, escaped so that characters such as "\" or "]" are taken
                        // literally.
                        var invalidRegStr = string.Format(@"[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars())));
                        var sanitiseFile = new Regex(invalidRegStr);

                        // Replaces each invalid character in the server slide name with "_" and
                        // keeps the extension that OutputFile already had, e.g. name "A/B:1" with
                        // output "x.tiff" gives "<OutputFolder>\A_B_1.tiff".
                        c.OutputFile = c.OutputFolder + "\\" + sanitiseFile.Replace(c.InputSlide.name, "_") + Path.GetExtension(c.OutputFile);
                    }
                    else
                        c.OutputFile = c.OutputFolder + "/" + c.InputSlide.name;
                }
            }

            if (c.isFolderAdd)
            {
                // Folder additions go to the lister worker and single slides to the convert
                // worker; both were just created, so RunWorkerAsync cannot find them busy.
                m_bwLister.RunWorkerAsync(c);
            }
            else
            {
                m_bwConvert.RunWorkerAsync(c);
            }
            return true;
        }

        /// <summary>
        /// Prepares a server upload for command c. It opens the input and output server connections
        /// as needed, builds the slide parameter table and creates the output slide, and on success
        /// stores it in c.OutputSlide and returns true. Each failure sets InitError and the upload
        /// error text on both c and m_cmdCurrent and returns false.
        /// </summary>
        private bool InitUpload(Command c, SeClientConnectionHandler clientInput, SeClientConnectionHandler clientOutput)
        {
            m_strOutputSlideID = null; // only this job's slide, once created below
            SeClientConnectionHandler inputConnection = null;
            if (c.InputType == FileType.FT_SERVER)
            {
                inputConnection = GetInputConnection(c);
                // The input handler is fetched only for server input; for local input it stays
                // null.
                if (inputConnection == null) // Cannot establish a connection
                {
                    c.Status = ConvertStatus.InitError;
                    m_cmdCurrent.Status = ConvertStatus.InitError;
                    c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                    return false;
                }
            }
            SeClientConnectionHandler outputConnection = null;
            if (c.OutputType == FileType.FT_SERVER)
            {
                outputConnection = GetOutputConnection(c);
                if (outputConnection == null) // Cannot establish a connection
                {
                    c.Status = ConvertStatus.InitError;
                    m_cmdCurrent.Status = ConvertStatus.InitError;
                    c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                    return false;
                }
            }

            String folderid = c.OutputServerFolder.id;
            // An output folder id equal to the empty string stops the upload before any slide is
            // created.
            if (folderid == string.Empty) // No folder ID
            {
                c.Status = ConvertStatus.InitError;
                m_cmdCurrent.Status = ConvertStatus.InitError;
                c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                return false;
            }

            new CaseCenterMetadata().readSlideData(c.InputSlide);

            int scanType = 41;//csstWSI

            long lngDataFlags = 1024;//1 ... repositories only; 1024...add to caseviewer databases

            // Each upload gets a new GUID in braces, e.g.
            // "{3f2504e0-4f89-11d3-9a0c-0305e82c3301}".
            string guidString = "{" + Guid.NewGuid().ToString() + "}";

            // Fill slideparams.
            Object[,] slideParamsCreateHelp;
            SlideData slideFill;

            try
            {
                // Columns 0 to 9 of the parameter table are always allocated; column 10 exists
                // only when a scanner id is found below.
                int rgnParamCount = 10;
                string barcode;
                String scanner_id = string.Empty;

                // The scanner hardware id is looked for only in MRXS input; for other formats it
                // stays empty and no extra column is added.
                if (c.InputFormat == SlideFormat.MRXS)
                {
                    if (c.InputType == FileType.FT_SERVER)
                    {
                        if (m_slideInput != null)
                        {
                            try
                            {
                                scanner_id = (string)m_slideInput.get_LayerOtherParamValue("Scan data layer", "SCANNER_HARDWARE_ID");
                            }
                            catch
                            {
                                // A failed read from the open input slide leaves scanner_id null,
                                // so the scanner column is left out.
                                scanner_id = null;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // The local slide is opened only to load its structure and read the
                            // parameter, then closed again, also when the read fails.
                            SeSlideInOutClass slideInput = new SeSlideInOutClass();
                            slideInput.OpenSlide(c.InputSlide.path, CSeSlideOpenMode.ssoLoadSlideStructure);

                            try
                            {
                                scanner_id = (string)slideInput.get_LayerOtherParamValue("Scan data layer", "SCANNER_HARDWARE_ID");
                            }
                            finally
                            {
                                slideInput.CloseSlide();
                            }
                        }
                        catch
                        {
                            scanner_id = null;
                        }
                    }
                }

                // Add Scanner ID: 1014
                if (scanner_id != null && scanner_id != string.Empty)
                {
                    // Moves the count to 11; the check further down uses exactly this value to
                    // decide whether to fill column 10.
                    rgnParamCount++;
                }

                // Row 0 holds parameter keys and row 1 the matching values, one column per
                // parameter; columns that are never filled stay null in both rows.
                slideParamsCreateHelp = new Object[2, rgnParamCount];

                slideParamsCreateHelp[0, 0] = 5;
                slideParamsCreateHelp[1, 0] = 20;//staining: casecenter         		{Number, not empty, not equal zero} Slide staining
                slideParamsCreateHelp[0, 1] = 8;
                slideParamsCreateHelp[1, 1] = 0;
                slideParamsCreateHelp[0, 2] = 9;
                slideParamsCreateHelp[1, 2] = "";
                slideParamsCreateHelp[0, 3] = 6;
                slideParamsCreateHelp[1, 3] = 0d;
                slideParamsCreateHelp[0, 4] = 7;
                slideParamsCreateHelp[1, 4] = "Converting";
                slideParamsCreateHelp[0, 5] = 13;
                slideParamsCreateHelp[1, 5] = 67;

                // Column 6 always holds the barcode key; its value stays "" when none of the
                // branches below finds a barcode.
                slideParamsCreateHelp[0, 6] = (int)ServerSlideParameters.ssParameterBarcode;
                barcode = "";
                if (c.InputFormat == SlideFormat.MRXS)
                {
                    if (c.InputType == FileType.FT_SERVER)
                    {
                        Object outSlideParams = null;
                        Object keysSlideParams = null;
                        int[] arrSlideParamsLookUp = new int[] { (int)ServerSlideParameters.ssParameterBarcode };

                        try
                        {
                            // For server MRXS input the barcode is read from the input slide's own
                            // server parameters.
                            inputConnection.GetSlideParams(c.InputSlide.id, arrSlideParamsLookUp, out keysSlideParams, out outSlideParams);
                        }
                        catch (Exception ex)
                        {
                            // The pooled input connection is dropped only when the HRESULT says
                            // its slot expired or does not exist, and the upload then fails.
                            ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, inputConnection);
                            c.Status = ConvertStatus.InitError;
                            m_cmdCurrent.Status = ConvertStatus.InitError;
                            c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                            return false;
                        }

                        var arrKeypairs = keysSlideParams as object[,];
                        // The value sits in row 1, column 0 of the returned key table; a value
                        // that is blank after trimming leaves the barcode empty.
                        if (arrKeypairs[1, 0].ToString().Trim() != string.Empty)
                            barcode = arrKeypairs[1, 0].ToString();
                    }
                    else
                    {
                        // use sdpf barcode from c.InputSlide.path in case of multi slide file, otherwise barcode_value
                        if (c.OutputBarcodeSource == BarcodeSource.BS_SERVERPARSING || c.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                        {
                            if (c.InputSlide.ccdata != null)
                            {
                                barcode = c.InputSlide.ccdata.barcode;
                            }
                            else
                            {
                                try
                                {
                                    SeSlideInOutClass slideInput = new SeSlideInOutClass();
                                    slideInput.OpenSlide(c.InputSlide.path, CSeSlideOpenMode.ssoLoadSlideStructure);

                                    // A read failure is swallowed, so the barcode stays empty;
                                    // the slide is closed either way.
                                    try
                                    {
                                        barcode = (string)slideInput.get_LevelOtherParamValue("Scan data layer", "ScanDataLayer_SlideBarcode", "BARCODE_VALUE");//this is a workaround and might not work for all images!
                                    }
                                    finally
                                    {
                                        slideInput.CloseSlide();
                                    }
                                }
                                catch
                                { }
                            }
                        }
                        else
                        {
                            if (c.InputSlide.ccdata != null)
                            {
                                barcode = c.InputSlide.ccdata.barcode;
                            }
                            else
                            {
                                // Groups[0] is the whole regex match, and a failed match yields
                                // "", so a name with no barcode pattern gives an empty barcode.
                                barcode = Regex.Match(c.InputSlide.name, c.swBarcodeParseRegex).Groups[0].ToString();
                            }
                        }
                    }
                }
                else
                {
                    // Non-DICOM names lose two extensions before matching and DICOM names one,
                    // e.g. "S1.ome.tiff" becomes "S1" while a DICOM "S1.dcm" becomes "S1".
                    barcode = Regex.Match(Path.GetFileNameWithoutExtension(c.InputFormat == SlideFormat.DICOM ? c.InputSlide.name : Path.GetFileNameWithoutExtension(c.InputSlide.name)), c.swBarcodeParseRegex).Groups[0].ToString();
                }

                slideParamsCreateHelp[1, 6] = barcode;

                // Add staining and organ as free text if desired (only for no direct server transfer) and exist in ccdata
                if (c.swCopyOrganStaining && c.OutputServerFolderType != ServerFolderType.SFT_CCBARCODEPARSE && c.InputSlide.ccdata != null)
                {
                    if (c.InputSlide.ccdata.organ != null && c.InputSlide.ccdata.organ != "")
                    {
                        slideParamsCreateHelp[0, 7] = (int)ServerSlideParameters.ssParameterOrgan;
                        // The key is set first with a null value, so if the lookup and the
                        // creation below both fail the key still appears with no value.
                        slideParamsCreateHelp[1, 7] = null;

                        // An existing enum entry for this organ text is reused; a new one is
                        // created only when the lookup returns null.
                        var free_text_id_null = ServerSlideHandling.GetEnumId(outputConnection, ServerSlideHandling.organ_id, c.InputSlide.ccdata.organ);
                        if (free_text_id_null != null)
                        {
                            slideParamsCreateHelp[1, 7] = free_text_id_null;
                        }
                        else
                        {
                            int free_text_id = ServerSlideHandling.CreateEnum(c, outputConnection, ServerSlideHandling.organ_id, c.InputSlide.ccdata.organ);
                            // A CreateEnum result of 0 counts as failure and leaves the value
                            // null.
                            if (free_text_id != 0)
                            {
                                slideParamsCreateHelp[1, 7] = free_text_id;
                            }
                        }
                    }

                    // Staining follows the same lookup-or-create steps as organ, in column 8.
                    if (c.InputSlide.ccdata.staining != null && c.InputSlide.ccdata.staining != string.Empty)
                    {
                        slideParamsCreateHelp[0, 8] = (int)ServerSlideParameters.ssParameterStaining;
                        slideParamsCreateHelp[1, 8] = null;

                        var free_text_id_null = ServerSlideHandling.GetEnumId(outputConnection, ServerSlideHandling.staining_id, c.InputSlide.ccdata.staining);
                        if (free_text_id_null != null)
                        {
                            slideParamsCreateHelp[1, 8] = free_text_id_null;
                        }
                        else
                        {
                            int free_text_id = ServerSlideHandling.CreateEnum(c, outputConnection, ServerSlideHandling.staining_id, c.InputSlide.ccdata.staining);
                            if (free_text_id != 0)
                            {
                                slideParamsCreateHelp[1, 8] = free_text_id;
                            }
                        }
                    }
                }

                //add description as free test if desired (only for no direct server transfer) and exists in ccdata
                if (c.OutputServerFolderType != ServerFolderType.SFT_CCBARCODEPARSE && c.InputSlide.ccdata != null && c.InputSlide.ccdata.description != null && c.InputSlide.ccdata.description != string.Empty)
                {
                    slideParamsCreateHelp[0, 9] = (int)ServerSlideParameters.ssParameterDescription;
                    slideParamsCreateHelp[1, 9] = c.InputSlide.ccdata.description;
                }

                // Add scanner id
                if (rgnParamCount == 11)
                {
                    slideParamsCreateHelp[0, 10] = 1014;
                    slideParamsCreateHelp[1, 10] = scanner_id;
                }

                slideFill = new SlideData();

                //name could be overwritten if json is pushed for MT important to use name!
                if (c.InputSlide.ccdata != null && c.InputSlide.ccdata.name != null && c.InputSlide.ccdata.name != string.Empty)
                    slideFill.name = c.InputSlide.ccdata.name;
                else
                    slideFill.name = c.InputSlide.name;

                //add annotation to slide name if exists
                if (c.InputSlide.annotationdata != null && c.InputSlide.annotationdata.annotationname != null && c.InputSlide.annotationdata.annotationname != string.Empty)
                {
                    // Appends the annotation name, e.g. "Slide1" with annotation "Tumor" becomes
                    // "Slide1 - Tumor".
                    slideFill.name = slideFill.name + " - " + c.InputSlide.annotationdata.annotationname;
                }

                //Create and fill output slide
                if (c.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                {
                    try
                    {
                        // Create slide in repository
                        m_slideOutput = (SeSlideInOut)outputConnection.CreateSlide(folderid, slideFill.name, scanType, guidString, "Default", 0, 0, slideParamsCreateHelp, null, lngDataFlags, out m_strOutputSlideID);
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputConnection);
                        c.Status = ConvertStatus.InitError;
                        m_cmdCurrent.Status = ConvertStatus.InitError;
                        c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        // Create slide in import source
                        m_slideOutput = (SeSlideInOut)outputConnection.CreateSlide("", slideFill.name, scanType, guidString, "Default", 0, 0, slideParamsCreateHelp, null, lngDataFlags, out m_strOutputSlideID);
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputConnection);
                        c.Status = ConvertStatus.InitError;
                        m_cmdCurrent.Status = ConvertStatus.InitError;
                        c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                        return false;
                    }
                    try
                    {
                        // Get the corrected name
                        Object outSlideParamsAdd = null;
                        Object keysSlideParamsAdd = null;
                        int[] arrSlideParamsAddLookUp = { (int)ServerSlideParameters.ssParameterID, (int)ServerSlideParameters.ssParameterHierarchyUUID, (int)ServerSlideParameters.ssParameterName };
                        // Reads back the new slide's id, hierarchy UUID and name, which land in
                        // row 1 at columns 0, 1 and 2 of the key table.
                        outputConnection.GetSlideParams(m_strOutputSlideID, arrSlideParamsAddLookUp, out keysSlideParamsAdd, out outSlideParamsAdd);
                        var arrKeypairs = keysSlideParamsAdd as object[,];
                        var slidename = arrKeypairs[1, 2].ToString();
                        // The name is taken from the server, which may differ from the requested
                        // one, so the final path shows the name actually stored.
                        slideFill.name = slidename;

                        // Get folder structure data
                        FolderData FolderDirect = new FolderData();
                        ISeClientConnectionHandler2 folderConnection = (ISeClientConnectionHandler2)outputConnection;
                        // Folder parameters 1 to 3 are requested; the unique-key table gives the
                        // folder name at [1,1] and the parent id at [1,2], as read below.
                        int[] folderParamNames = new int[3] { 1, 2, 3 };
                        object pvarFolderKeys = null;
                        object pvarUniqueKeys = null;
                        object pvarFolderInfo = null;
                        folderConnection.GetFolderParams(arrKeypairs[1, 1].ToString(), folderParamNames, out pvarFolderKeys, out pvarUniqueKeys, out pvarFolderInfo);
                        // The path starts at the server path plus the "Root directory" segment,
                        // and folder and slide segments are appended after it.
                        var fullPath = c.OutputServerFolder.serverpath + "/" + "Root directory";
                        var arrFolderKeypairs = pvarUniqueKeys as object[,];
                        FolderDirect.name = arrFolderKeypairs[1, 1].ToString();
                        FolderDirect.displayname = arrFolderKeypairs[1, 1].ToString();
                        FolderDirect.id = arrKeypairs[1, 1].ToString();
                        FolderDirect.type = FolderType.FT_FOLDER;
                        FolderDirect.folderloaded = false;
                        FolderDirect.slidesloaded = false;
                        string subpath = "";
                        string parent_id = arrFolderKeypairs[1, 2].ToString();
                        try
                        {
                            // Walks up the parents until the "ROOTFOLDERGUID" sentinel, putting
                            // each parent name in front; e.g. folder "B" under "A" under the root
                            // gives subpath "/A" and the final path ".../Root
                            // directory/A/B/<slidename>".
                            while (parent_id != "ROOTFOLDERGUID")
                            {
                                folderConnection.GetFolderParams(parent_id, folderParamNames, out pvarFolderKeys, out pvarUniqueKeys, out pvarFolderInfo);
                                arrFolderKeypairs = pvarUniqueKeys as object[,];
                                string parent_directory = "/" + arrFolderKeypairs[1, 1].ToString();
                                subpath = subpath.Insert(0, parent_directory);
                                parent_id = arrFolderKeypairs[1, 2].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputConnection);
                            c.Status = ConvertStatus.InitError;
                            m_cmdCurrent.Status = ConvertStatus.InitError;
                            c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                            return false;
                        }
                        // When the slide's own folder is the root sentinel, no folder segments are
                        // added, so the path is ".../Root directory/<slidename>".
                        if (FolderDirect.id != "ROOTFOLDERGUID")
                        {
                            fullPath = fullPath + subpath + "/" + FolderDirect.name;
                        }
                        fullPath = fullPath + "/" + slidename;

                        // Replaces the output path with the server path built from the hierarchy,
                        // so OutputFile shows where the server actually placed the slide.
                        c.OutputFile = fullPath;
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputConnection);
                        c.Status = ConvertStatus.InitError;
                        m_cmdCurrent.Status = ConvertStatus.InitError;
                        c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                        return false;
                    }
                }
                // The new slide's id and server input type are set only after creation has
                // succeeded, and c.OutputSlide is replaced only on this success path.
                slideFill.id = m_strOutputSlideID;

                slideFill.inputtype = FileType.FT_SERVER;
                c.OutputSlide = slideFill;
            }
            catch (Exception ex)
            {
                // Catches any remaining failure in building the parameters or creating the slide,
                // checks the output connection's slot, and fails the command the same way as the
                // cases above.
                ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputConnection);
                c.Status = ConvertStatus.InitError;
                m_cmdCurrent.Status = ConvertStatus.InitError;
                c.errormessage = App.returnStatusText(ConvertStatus.UploadError);
                return false;
            }

            return true;
        }
    }
}
