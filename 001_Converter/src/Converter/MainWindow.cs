/*
 * Drives the converter's main window. The constructor passes each format item to the licence
 * setters, reconciles the stored settings version and picks branding images, preferring files in
 * the Resources folder beside the executable over embedded pack resources. The Loaded handler then
 * restores saved choices in a fixed order: combobox events are hooked, formats are applied, thread
 * sliders are set, and only then are their change handlers hooked. It finally starts a background
 * worker that connects to the default output server and reattaches queued commands. Its result is
 * applied back on the UI thread. The lookup methods convert combobox item names to and from
 * SlideFormat values and decide licensing per command.
 */
using _calvoNor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ClCHand.wrapper;
using System.Runtime.Remoting;
using System.Collections.Specialized;
using Converter.DefaultParameters;
using Converter.Properties;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Data;

namespace Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Conversion queue shown in listFilesSelected and sorted by ID through its default view;
        /// LoadQueue appends to it and commands_CollectionChanged keeps the overall progress tally
        /// in step with it.
        /// </summary>
        public ObservableCollection<Command> m_Commands = new ObservableCollection<Command>();
        public string m_strInputFolder = String.Empty;
        public List<BackgroundWorker> m_listBackgroundWorkers = new List<BackgroundWorker>();
        public TreeClass m_TreeClass = new TreeClass();
        ConverterService.FormatChecker m_FormatChecker = new ConverterService.FormatChecker();

        private DateTime m_timeLastCheck = DateTime.Now;

        private string[] hamamatsu_ext = new string[] {
            "ndpi", "ndpis", // Hamamatsu
            "vmu", "vms"
        };

        private string[] aperio_ext = new string[] {"svs"};
        private string[] tiff_ext = new string[] {"tif", "tiff"};

        private string[] image_ext = new string[] {
            "bmp", "png", "jpg", "jp2", "tif", "tiff"
            };

        private string[] dicom_ext = new string[] { "dcm" };

        /// <summary>
        /// Runs before the window is shown, so anything that needs loaded controls or hooked events
        /// is deferred to the Loaded handler registered below.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            ms_Licence.setInMrxs   (inMrxs);
            ms_Licence.setInDicom(inDicom);
            ms_Licence.setInAperio (inAperio);
            ms_Licence.setInHamamatsu (inHamamatsu);
            ms_Licence.setInRocheTiff (inRocheTiff);
            ms_Licence.setInTiff  (inTiff);
            ms_Licence.setInImage (inImage);
            // The output setters also receive GetInputFormat(), which calls ToString on
            // comboboxInputFormat.SelectedValue, so the combobox must already hold a selection
            // after InitializeComponent or this throws.
            ms_Licence.setOutMrxs  (outMrxs, GetInputFormat());
            ms_Licence.setOutAperioTiff(outAperio, GetInputFormat());
            ms_Licence.setOutDicom(outDicom, GetInputFormat());
            ms_Licence.setOutRocheTiff (outRoche, GetInputFormat());
            ms_Licence.setOutTiledTiff (outTiledTiff, GetInputFormat());

            double currentVersion = _calvoNor.VersionInformation.ProductVersionDouble;

            double settingsVersion;

            // TryParse yields 0 when the stored text is empty or unparsable, so a missing or
            // corrupt version is treated the same as a first run.
            double.TryParse(Settings.Default.SettingsVersion, out settingsVersion);

            // Example: stored 1.5 and current 2.0 overwrites the stored value with 2.0; current
            // 1.2 against stored 1.5 only warns and leaves 1.5 in place. The "R" round-trip format
            // makes the written text parse back to the identical double.
            if (settingsVersion == 0)
            {
                Settings.Default.SettingsVersion = currentVersion.ToString("R");
            }
            else if (currentVersion < settingsVersion)
            {
                MessageBox.Show(Properties.Resources.labelErrorSettingsFileVersion);    
            }
            else if (currentVersion > settingsVersion)
            {
                // Upgrade the settings to the new version
                Settings.Default.SettingsVersion = currentVersion.ToString("R");    
            }

            // Both settings stores are saved whichever branch ran above.
            Settings.Default.Save();
            MrxsInput.Default.Save();

            // A toolbar-logo.png placed in the Resources folder next to the executable overrides
            // the embedded logo loaded through the pack URI below.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Resources","toolbar-logo.png")))
            {
                Uri resourceUri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "toolbar-logo.png"), UriKind.RelativeOrAbsolute);
                imageToolbar.Source = BitmapFrame.Create(resourceUri);
            }
            else
            {
                String assname = this.GetType().Assembly.GetName().Name;

                String src = string.Format("pack://application:,,,/{0};component/{1}", assname, @"Resources/Icons/Buttons/3dh-logo-140x50-transp.png");

                imageToolbar.Source = new BitmapImage(new Uri(src));
            }

            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "viewer-background.png")))
            {
                Uri resourceUri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "viewer-background.png"), UriKind.RelativeOrAbsolute);
                msgCaseViewerInput.Source = BitmapFrame.Create(resourceUri);
            }
            else
            {
                String assname = this.GetType().Assembly.GetName().Name;

                String src = string.Format("pack://application:,,,/{0};component/{1}", assname, @"Resources/Icons/cv_greyed_icon_256x256.png");

                msgCaseViewerInput.Source = new BitmapImage(new Uri(src));
            }

            btnSource.DataContext = this;

            // Each switch_* value ends up either as an absolute file path or as a
            // component-relative resource path; both are plain strings resolved later as image
            // sources.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_local.png")))
            {
                switch_to_local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_local.png");
            }
            else
            {
                switch_to_local = @"/Converter;component/Resources/Icons/Buttons/cnv_switch_to_local.png";
            }

            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_server.png")))
            {
                switch_to_server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_server.png");
            }
            else
            {
                switch_to_server = @"/Converter;component/Resources/Icons/Buttons/cnv_switch_to_server.png";
            }

            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_viewer.png")))
            {
                switch_to_viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "cnv_switch_to_viewer.png");
            }
            else
            {
                switch_to_viewer = @"/Converter;component/Resources/Icons/Buttons/cnv_switch_to_cv.png";
            }

            // Default caller; bwConnectOutputServer_DoWork reads Caller to decide whether queued
            // commands get their servers reattached.
            Caller = CallerApp.Manual;

            this.Loaded += (s, args) =>
            {
                // Any stability flag other than RTM, compared case-insensitively, adds the
                // unreleased-version label to the title.
                if (VersionInformation._StabilityFlag.Equals("RTM", StringComparison.OrdinalIgnoreCase) == false)
                {
                    this.Title = this.Title + " – " + Properties.Resources.labelUnreleasedVersion;
                }

                // Hooked first so that the SelectedValue assignments made by SetInOutFormats raise
                // these handlers.
                comboboxInputFormat.SelectionChanged   += comboboxInputFormat_SelectionChanged;
                comboboxOutputFormat.SelectionChanged  += comboboxOutputFormat_SelectionChanged;

                SetInOutFormats(); // Not before the combobox events have been hooked here.

                // The slider's upper bound is the logical core count; a stored ThreadNumber of 0
                // means unset and is replaced by that count, e.g. 8 on an 8-core machine, and
                // saved at once.
                sliderThreadNumber.Maximum = Environment.ProcessorCount;

                if (Settings.Default.ThreadNumber == 0)
                {
                    Settings.Default.ThreadNumber = Environment.ProcessorCount;
                    Settings.Default.Save();
                }

                sliderThreadNumber.Value = Settings.Default.ThreadNumber;
                sliderThreadPriority.Value = Settings.Default.ThreadPriority;
                // Attached only after the saved values are assigned, so restoring them does not
                // raise these handlers.
                sliderThreadNumber.ValueChanged += sliderThreadNumber_ValueChanged;
                sliderThreadPriority.ValueChanged += sliderThreadPriority_ValueChanged;

                // Only FT_LOCAL selects local output; every other stored value selects server
                // output.
                if (Settings.Default.DefaultOutputType == (int)FileType.FT_LOCAL)
                {
                    chbxLocalOutput.IsChecked = true;
                }
                else
                {
                    chbxServerOutput.IsChecked = true;
                }

                txtOutputFolder.Text = Settings.Default.DefaultOutputFolder;

                if (Settings.Default.DefaultOutputServerType == (int)ServerFolderType.SFT_CCFOLDER)
                {
                    chbxServerDirectFolder.IsChecked = true;
                }
                else
                {
                    chbxServerParsedFolder.IsChecked = true;
                }

                if (Settings.Default.ServerSideBarcodeParsingUseBarcode)
                {
                    chbxServerUseBarcode.IsChecked = true;
                }
                else
                {
                    chbxServerUseSlideName.IsChecked = true;
                }

                // Delete-input and anonymize are reset to unchecked on every load regardless of
                // any earlier choice.
                checkboxDeleteInput.IsChecked = false;
                checkboxAnonymizeSlide.IsEnabled = true;
                checkboxAnonymizeSlide.IsChecked = false;

                HandleAnonymizeSlideCheckboxVisibilityState();

                m_Commands.CollectionChanged += commands_CollectionChanged;

                // Uses the same visibility condition as SetInOutFormats: the last folder is
                // restored only when the case viewer message is not visible.
                if (msgCaseViewerInput.Visibility != Visibility.Visible)
                {
                    selectFolder(Settings.Default.LastFolder);
                }

                txtOutputServerFolder.Text = string.Empty;
                txtOutputServer.Text = string.Empty;

                if (Settings.Default.DefaultOutputServer != string.Empty)
                {
                    string myProtocol = (Settings.Default.DefaultOutputSecureConnection ? "https://" : "http://");

                    txtOutputServer.Text = myProtocol + Settings.Default.DefaultOutputServer + " (" + Settings.Default.DefaultOutputUsername + ")";
                }


                // Read here on the UI thread and passed as the worker argument, because WPF
                // controls cannot be read from the worker's thread.
                bool isMrxsOutput = chbxServerOutput.IsChecked == true && this.GetOutputFormat() == ConverterService.SlideFormat.MRXS;

                // The full-window spinner stays visible until
                // bwConnectOutputServer_RunWorkerCompleted hides it.
                spinnerFullWindow.Visibility = Visibility.Visible;

                BackgroundWorker bwConnectOutputServer = new BackgroundWorker();
                bwConnectOutputServer.DoWork += bwConnectOutputServer_DoWork;
                bwConnectOutputServer.RunWorkerCompleted += bwConnectOutputServer_RunWorkerCompleted;
                bwConnectOutputServer.RunWorkerAsync(isMrxsOutput);

                // Anonymizing stays enabled for local output and for direct server folders; the
                // parsed server folder case is handed to HandleServerParsedFolderChecked.
                if (chbxLocalOutput.IsChecked == true ||
                    (chbxServerOutput.IsChecked == true && chbxServerDirectFolder.IsChecked == true))
                {
                    checkboxAnonymizeSlide.IsEnabled = true;
                }
                else
                {
                    HandleServerParsedFolderChecked();
                }
            };

            // Bound in the constructor, before Loaded, so the sort view below has a source to
            // attach to.
            listFilesSelected.ItemsSource = m_Commands;

            // Create a view to manage the sort order
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(listFilesSelected.ItemsSource);

            // Sorting by ID keeps the list in queue order even when commands are added out of
            // order, as LoadQueue may do.
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("ID", System.ComponentModel.ListSortDirection.Ascending));

            m_TreeClass.initDrives(treeviewInputFolder);
            
        }

        /// <summary>
        /// Skipped while the case viewer message is visible. Input is set before output because
        /// SetOutputFormat branches on the input combobox's current value.
        /// </summary>
        public void SetInOutFormats()
        {
            if (msgCaseViewerInput.Visibility != Visibility.Visible)
            {
                SetInputFormat();
                SetOutputFormat();
            }
        }

        public void SetInputFormat()
        {
            SetInputFormat((ConverterService.SlideFormat)Settings.Default.PreferredInputFormat);
        }

        /// <summary>
        /// A preferred format whose item is disabled by the licence hits break, leaving both the
        /// combobox and the stored preference untouched; e.g. preferred DICOM with inDicom disabled
        /// changes nothing. MRXS or any unlisted value selects inMrxs and rewrites the preference
        /// to MRXS.
        /// </summary>
        public void SetInputFormat(ConverterService.SlideFormat inputformat)
        {
            switch (inputformat)
            {
                case ConverterService.SlideFormat.DICOM:
                    if (this.inDicom.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inDicom";
                        return;
                    }
                    break;
                
                case ConverterService.SlideFormat.SVS:
                    if (this.inAperio.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inAperio";
                        return;
                    }
                    break;

                case ConverterService.SlideFormat.NDPI:
                    if (this.inHamamatsu.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inHamamatsu";
                        return;
                    }
                    break;

                case ConverterService.SlideFormat.ROCHE:
                    if (this.inRocheTiff.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inRocheTiff";
                        return;
                    }
                    break;

                case ConverterService.SlideFormat.TIFF:
                    if (this.inTiff.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inTiff";
                        return;
                    }
                    break;

                case ConverterService.SlideFormat.JPG:
                    if (this.inImage.IsEnabled)
                    {
                        this.comboboxInputFormat.SelectedValue = "inImage";
                        return;
                    }
                    break;

                default:
                    this.comboboxInputFormat.SelectedValue = "inMrxs";
                    Settings.Default.PreferredInputFormat = (int)ConverterService.SlideFormat.MRXS;
                    Settings.Default.Save();
                    break;
            }
        }

        public void SetOutputFormat()
        {
            SetOutputFormat((ConverterService.SlideFormat)Settings.Default.PreferredOutputFormat);
        }

        /// <summary>
        /// Other output formats are selectable only when the input is inMrxs. For any other input,
        /// only the stored preference is reset to MRXS and the output combobox is not touched here.
        /// A preferred output whose item is disabled leaves the selection as it was.
        /// </summary>
        public void SetOutputFormat(ConverterService.SlideFormat outputformat)
        {
            if (comboboxInputFormat.SelectedValue.ToString() == "inMrxs")
            {
                switch (outputformat)
                {
                    case ConverterService.SlideFormat.DICOM:
                        if (this.outDicom.IsEnabled)
                        {
                            this.comboboxOutputFormat.SelectedValue = "outDicom";
                        }
                        break;

                    case ConverterService.SlideFormat.SVS:
                        if (this.outAperio.IsEnabled)
                        {
                            this.comboboxOutputFormat.SelectedValue = "outAperio";
                        }
                        break;

                    case ConverterService.SlideFormat.ROCHE:
                        if (this.outRoche.IsEnabled)
                        {
                            this.comboboxOutputFormat.SelectedValue = "outRoche";
                        }
                        break;

                    case ConverterService.SlideFormat.TIFF:
                        if (this.outTiledTiff.IsEnabled)
                        {
                            this.comboboxOutputFormat.SelectedValue = "outTiledTiff";
                        }
                        break;

                    default:
                        this.comboboxOutputFormat.SelectedValue = "outMrxs";
                        Settings.Default.PreferredOutputFormat = (int)ConverterService.SlideFormat.MRXS;
                        Settings.Default.Save();
                        break;
                }
            }
            else
            {
                Settings.Default.PreferredOutputFormat = (int)ConverterService.SlideFormat.MRXS;
                Settings.Default.Save();
            } 
        }

        /// <summary>
        /// Re-reads the thread settings, copies the slider values into the conversion fields, and
        /// then starts only if nothing is converting, the start button is enabled, the queue is
        /// non-empty and either AutomaticStart is set or forcestart is true.
        /// </summary>
        public void HandleAutomaticStart(bool forcestart)
        {
            sliderThreadNumber.Maximum = Environment.ProcessorCount;

            if (Settings.Default.ThreadNumber == 0)
            {
                Settings.Default.ThreadNumber = Environment.ProcessorCount;
                Settings.Default.Save();
            }

            sliderThreadNumber.Value = Settings.Default.ThreadNumber;
            sliderThreadPriority.Value = Settings.Default.ThreadPriority;

            m_nMaxNrOfThreads = (int)sliderThreadNumber.Maximum;
            m_nCurNrOfWorkingThreads = (int)sliderThreadNumber.Value;
            m_nThreadPriority = (int)sliderThreadPriority.Value;

            if ((m_bIsConverting == false) && btnStartStopConversion.IsEnabled && listFilesSelected.Items.Count > 0 && (Settings.Default.AutomaticStart || forcestart))
            {
                // m_bIsAutoStart is set only by the setting, so a forced start alone leaves it at
                // its current value.
                if (Settings.Default.AutomaticStart)
                {
                    m_bIsAutoStart = true;
                }

                StartConversion();
            }
        }

        /// <summary>
        /// QueueDocument calls the lambda once per stored command; null entries are skipped.
        /// OrderNumber ends up one above the largest ID seen, e.g. IDs 3, 7 and 5 starting from 0
        /// give 4, then 8, then still 8, so new commands never reuse a loaded ID.
        /// </summary>
        public bool LoadQueue()
        {
            return QueueDocument.Instance.Load(cmd =>
            {
                if (cmd != null)
                {
                    m_Commands.Add(cmd);

                    if (cmd.ID >= OrderNumber)
                    {
                        OrderNumber = cmd.ID + 1;
                    }
                }
            });
        }

        /// <summary>
        /// Runs on the worker thread. The connection is attempted only for MRXS server output, and
        /// e.Result carries either the default server FolderData or null to RunWorkerCompleted.
        /// </summary>
        private void bwConnectOutputServer_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isMrxsOutput = (bool)e.Argument;

            e.Result = null;

            List<Tuple<string, string, bool>> failedServers = new List<Tuple<string, string, bool>>();

            if (isMrxsOutput)
            {
                // The stored password is kept protected and is unprotected only when non-empty; an
                // empty setting passes an empty password.
                ServerLoginWindow.LoginInfo info = new ServerLoginWindow.LoginInfo()
                {
                    servername = Properties.Settings.Default.DefaultOutputServer,
                    username = Properties.Settings.Default.DefaultOutputUsername,
                    password = (Properties.Settings.Default.DefaultOutputPassword == string.Empty) ? string.Empty : PasswordProtection.Unprotect(Properties.Settings.Default.DefaultOutputPassword),
                    secureconnection = Properties.Settings.Default.DefaultOutputSecureConnection
                };


                string outProtocolVersion;
                string outActionString;
                ConverterService.ConnectionPool.ConnectionResult outResult;

                // A null client marks the login as failed; the protocol version, action string and
                // result are not used here.
                SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(info.servername, info.username, info.password, info.secureconnection, out outProtocolVersion, out outActionString, out outResult);

                if (client != null)
                {
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        client = client,
                        server = info.servername,
                        secure = info.secureconnection,
                        username = info.username,
                        password = info.password
                    };

                    // The Output login status is displayed right away
                    SetOutputLoginInfoAsync(true);
                }
                else
                {
                    // Failed logins are collected so AttachServers can tell which queued commands
                    // cannot reach their server.
                    failedServers.Add(new Tuple<string, string, bool>(info.servername, info.username, info.secureconnection));

                    m_connectionSelectedOutput = null;

                    ServerLoginWindow.LoginInfoInstance = null;

                    // The Output login status is displayed right away
                    SetOutputLoginInfoAsync(false);
                }

                if (Properties.Settings.Default.DefaultOutputServerFolder != string.Empty)
                {
                    FolderData defaultOutputServerFolder = ServerSlideHandling.GetDefaultFolder(m_connectionSelectedOutput, Properties.Settings.Default.DefaultOutputServerFolder);

                    e.Result = defaultOutputServerFolder;
                }
                else
                {
                    e.Result = null;
                }
            }

            // MIVATIX, scanner and external command callers do not restore the queue, everything else does.
            if (Caller != CallerApp.MIVATIX && Caller != CallerApp.Scanner && Caller != CallerApp.ExternalCommand)
            {
                foreach (var cmd in m_Commands)
                {
                    AttachServers(cmd, failedServers);
                }

                // Set only for callers that restore the queue, and true only when the queue is
                // non-empty and at least one login failed. Failures are only recorded for MRXS
                // output, so other outputs leave it false here.
                QueueHasNotConnectedItems = m_Commands.Count > 0 && failedServers.Count > 0;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork. The default server folder is applied only while the
        /// folder box is blank, so a folder already shown is kept.
        /// </summary>
        private void bwConnectOutputServer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                FolderData defaultOutputServerFolder = e.Result as FolderData;

                if (defaultOutputServerFolder != null)
                {
                    if (txtOutputServerFolder.Text.Trim() == string.Empty)
                    {
                        m_SelectedServerOutputFolder = defaultOutputServerFolder;

                        SetCCPath(defaultOutputServerFolder, defaultOutputServerFolder.path, defaultOutputServerFolder.serverpath, defaultOutputServerFolder.directorypath);
                    }
                }
            }

            // Called after the connection attempt, whether or not a default folder was returned.
            SetStartButton();

            spinnerFullWindow.Visibility = System.Windows.Visibility.Hidden;

            // The warning is shown after the spinner is hidden, as a modal dialog owned by this
            // window.
            if (QueueHasNotConnectedItems)
            {
                new ConfirmWindow(ConfirmWindow.DialogType.eOk, Properties.Resources.labelConvertStatusInformation, Properties.Resources.labelQueueHasNotConnectedItems) { Owner = this }.ShowDialog();
            }
        }

        /// <summary>
        /// Fires on add, remove, replace, move and reset of the collection, not on a command's
        /// status change. The tag reads finished/total, e.g. 2 of 5 finished gives "2/5" with
        /// Maximum 5.
        /// </summary>
        private void commands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            System.Console.WriteLine("finished" + m_Commands
                                        .Count(x => x.Status == ConvertStatus.Finished));

        System.Console.WriteLine("all " + m_Commands.Count);

             int finished = m_Commands.Count(x => x.Status == ConvertStatus.Finished);
            progressAllValue.Tag = finished + "/" + m_Commands.Count;
            progressAllValue.Maximum = m_Commands.Count;
        }

        /// <summary>
        /// Stores the chosen folder and shows its server path with the folder's username plus its
        /// directory path.
        /// </summary>
        public void SetCCPath(FolderData folder, string path, string serverpath, string directorypath)
        {
            m_SelectedServerOutputFolder = folder;

            txtOutputServer.Text = serverpath + " (" + folder.username + ")";

            txtOutputServerFolder.Text = directorypath;
        }

        /// <summary>
        /// Maps the selected input item name to a format; inImage maps to JPG, and any unrecognised
        /// name gives NOT_IMPLEMENTED. Throws if nothing is selected, since SelectedValue is
        /// converted with ToString.
        /// </summary>
        public ConverterService.SlideFormat GetInputFormat()
        {
            switch (comboboxInputFormat.SelectedValue.ToString())
            {
                case "inMrxs"   : return ConverterService.SlideFormat.MRXS;
                case "inDicom"   : return ConverterService.SlideFormat.DICOM;
                case "inHamamatsu" : return ConverterService.SlideFormat.NDPI;
                case "inAperio" : return ConverterService.SlideFormat.SVS;
                case "inRocheTiff" : return ConverterService.SlideFormat.ROCHE;
                case "inTiff" : return ConverterService.SlideFormat.TIFF;
                case "inImage"  : return ConverterService.SlideFormat.JPG;
            }

            return ConverterService.SlideFormat.NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Same mapping as the parameterless overload, applied to a given item name instead of the
        /// current selection.
        /// </summary>
        public ConverterService.SlideFormat GetInputFormat(string value)
        {
            switch (value)
            {
                case "inMrxs"   : return ConverterService.SlideFormat.MRXS;
                case "inDicom"   : return ConverterService.SlideFormat.DICOM;
                case "inHamamatsu" : return ConverterService.SlideFormat.NDPI;
                case "inAperio" : return ConverterService.SlideFormat.SVS;
                case "inRocheTiff" : return ConverterService.SlideFormat.ROCHE;
                case "inTiff" : return ConverterService.SlideFormat.TIFF;
                case "inImage"  : return ConverterService.SlideFormat.JPG;
            }

            return ConverterService.SlideFormat.NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Output items cover fewer formats than input: there is no image or NDPI output, so those
        /// names fall through to NOT_IMPLEMENTED.
        /// </summary>
        public ConverterService.SlideFormat GetOutputFormat()
        {
            switch (comboboxOutputFormat.SelectedValue.ToString())
            {
                case "outMrxs"   : return ConverterService.SlideFormat.MRXS;
                case "outDicom"   : return ConverterService.SlideFormat.DICOM;
                case "outTiledTiff" : return ConverterService.SlideFormat.TIFF;
                case "outAperio" : return ConverterService.SlideFormat.SVS;
                case "outRoche" : return ConverterService.SlideFormat.ROCHE;
            }

            return ConverterService.SlideFormat.NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Same mapping as the parameterless overload, applied to a given output item name.
        /// </summary>
        public ConverterService.SlideFormat GetOutputFormat(string value)
        {
            switch (value)
            {
                case "outMrxs"   : return ConverterService.SlideFormat.MRXS;
                case "outDicom"   : return ConverterService.SlideFormat.DICOM;
                case "outTiledTiff" : return ConverterService.SlideFormat.TIFF;
                case "outAperio" : return ConverterService.SlideFormat.SVS;
                case "outRoche" : return ConverterService.SlideFormat.ROCHE;
            }

            return ConverterService.SlideFormat.NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Trims whitespace and then every trailing backslash, e.g. " C:\data\\ " becomes
        /// "C:\data"; an empty string is returned unchanged.
        /// </summary>
        private string CorrectPath(string strSource)
        {
            if (strSource == string.Empty)
            {
                return string.Empty;
            }

            return strSource.Trim().TrimEnd('\\');
        }

        //
        // Check if Feature is licenced to current user.
        //
        public bool IsLicenced(Command c)
        {
            // Builds a fresh Licence on every call. MRXS input is checked per output format, and
            // an unlisted output breaks out and returns false. Every other listed input is checked
            // only against its conversion-to-MRXS flag, whatever the command's output. All raster
            // image formats share ImageToMrxs, and unlisted inputs such as DICOM return false.
            Licence currentlicence = new Licence();

            switch(c.InputFormat)
            {
                case ConverterService.SlideFormat.MRXS:
                    switch(c.OutputFormat)
                    {
                        case ConverterService.SlideFormat.MRXS    : return currentlicence.MrxsToMrxs;
                        case ConverterService.SlideFormat.DICOM    : return currentlicence.MrxsToDicom;
                        case ConverterService.SlideFormat.ROCHE : return currentlicence.MrxsToRocheTiff;
                        case ConverterService.SlideFormat.TIFF : return currentlicence.MrxsToTiledTiff;
                        case ConverterService.SlideFormat.SVS : return currentlicence.MrxsToAperioTiff;
                    }
                    break;

                case ConverterService.SlideFormat.NDPI:  return currentlicence.HamamatsuToMrxs;
                case ConverterService.SlideFormat.SVS:  return currentlicence.AperioToMrxs;
                case ConverterService.SlideFormat.ROCHE: return currentlicence.RocheTiffToMrxs;
                case ConverterService.SlideFormat.TIFF: return currentlicence.TiffToMrxs;
                
                case ConverterService.SlideFormat.SIMPLE_TIFF : return currentlicence.ImageToMrxs;
                case ConverterService.SlideFormat.JPG     : return currentlicence.ImageToMrxs;
                case ConverterService.SlideFormat.JPEGXR  : return currentlicence.ImageToMrxs;
                case ConverterService.SlideFormat.JP2     : return currentlicence.ImageToMrxs;
                case ConverterService.SlideFormat.PNG     : return currentlicence.ImageToMrxs;
                case ConverterService.SlideFormat.BMP     : return currentlicence.ImageToMrxs;
            }

            return false;
        }
    }
}
