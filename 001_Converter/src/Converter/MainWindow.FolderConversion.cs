using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ConverterService;

namespace Converter
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Moves the queue on after the command at index has ended or been skipped. It starts the
        /// next runnable command, marks the remaining commands stopped, or ends the run once
        /// newIndex reaches m_Commands.Count. A skipped command is handled by calling this method
        /// again, so one call can pass over many entries before it returns.
        /// </summary>
        private void ConvertNext(int index)
        {
            // Unhooks the previous worker's handlers before the field is dropped, so that worker
            // can no longer raise its events into this window.
            if (m_bwConvert != null)
            {
                m_bwConvert.DoWork -= bwConvert_DoWork;
                m_bwConvert.ProgressChanged -= bwConvert_ProgressChanged;
                m_bwConvert.RunWorkerCompleted -= bwConvert_RunWorkerCompleted;
            }

            m_bwConvert = null;
            int newIndex = index + 1;

            // The bar shows how many commands have been handled: after the command at index 2 of 5
            // it reads "3/5" with value 3.
            progressAllValue.Tag = newIndex.ToString() + "/" + m_Commands.Count();
            progressAllValue.Value = newIndex;

            if (newIndex != m_Commands.Count())
            {
                // After a stop request, each remaining command is marked stopped and logged one by
                // one through the recursion. The whole list is therefore in a final state before
                // the window closes or the run ends.
                if (m_bStopAll)
                {
                    SetCommandStopped(m_Commands[newIndex]);
					
					if (Converter.Properties.Settings.Default.Logging)
					{
						logCommand(m_Commands[newIndex]);
					}
					
                    if (m_bIsClose)
                    {
                        // The flag is cleared before Close, so the window is no longer marked as
                        // converting when it closes.
                        m_bIsConverting = false;
                        Close();
                    }
                    else
                    {
                        ConvertNext(newIndex);
                    }
                }
                else if (m_Commands[newIndex].Status != ConvertStatus.Finished &&
                    m_Commands[newIndex].Status != ConvertStatus.NotConnected &&
                    m_Commands[newIndex].Status != ConvertStatus.Warning)
                {
                    // Only commands that are not Finished, NotConnected or Warning are candidates
                    // to start.
                    m_cmdCurrent = m_Commands[newIndex];

                    if (m_cmdCurrent.Status != ConvertStatus.Finished &&
                        m_cmdCurrent.Status != ConvertStatus.NotConnected)
                    {
                        // In auto-start mode only a command in the Queued state is started, and
                        // any other status moves on to the next index. Without auto-start every
                        // candidate is started, whatever its status.
                        if (m_bIsAutoStart)
                        {
                            if (!(m_cmdCurrent.Status == ConvertStatus.Queued))
                            {
                                ConvertNext(newIndex);
                            }
                            else
                            {
                                StartConvertingSlide(m_cmdCurrent);
                            }
                        }
                        else
                        {
                            StartConvertingSlide(m_cmdCurrent);
                        }
                    }
                    else
                    {
                        ConvertNext(newIndex);
                    }
                }
                else
                {
                    ConvertNext(newIndex);
                }
            }else
            {
                // At the end of the list the progress display is cleared and the button switches
                // from the stop icon and text back to the start ones. The button is re-enabled
                // here because startListConvert disables it while a stop is pending.
                progressAllValue.Tag = "";
                progressAllValue.Value = 0;
                progressContent.Visibility = System.Windows.Visibility.Collapsed;
                string assemblyName = this.GetType().Assembly.GetName().Name;
                string uriStr = String.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/Buttons/start2.png");
                startButtonImage.Source = new BitmapImage(new Uri(uriStr));
                startButtonText.Text = Converter.Properties.Resources.labelButtonStartConverting;
                btnStartStopConversion.IsEnabled = true;
                // Clearing both flags makes the next startListConvert call begin a new run instead
                // of treating the click as a stop request.
                m_bIsConverting = false;
                m_bIsAutoStart = false;

                if (m_bIsClose)
                {
                    Close();
                }

                // A window that is no longer visible is also closed once the last command has been
                // handled.
                if (this.Visibility != System.Windows.Visibility.Visible)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Appends an underscore and the current local time as a 17-digit stamp: four digits of
        /// year, then two each for month, day, hour, minute and second, then three for
        /// milliseconds. An empty base therefore becomes an 18-character suffix, which is used to
        /// give a new output folder a distinct name when one already exists.
        /// </summary>
        private void AddTimeStamp(ref string strBase)
        {
            DateTime now = DateTime.Now;
            string format = "yyyyMMddHHmmssfff";
            strBase = strBase + "_" + now.ToString(format);
        }

        /// <summary>
        /// Background work for one folder command: it prepares the counters and a placeholder
        /// progress entry, then walks the input tree and converts every slide it finds.
        /// errorcommands is reset on each run, but finishcommands is kept. Slides recorded as
        /// finished by an earlier run of the same command are therefore skipped by createCommand
        /// instead of being converted again.
        /// </summary>
        private void bwLister_DoWork(object sender, DoWorkEventArgs e)
        {
            Command c = e.Argument as Command;
            c.errorcommands = new List<SubCommand>();
            if (c.finishcommands == null)
            {
                c.finishcommands = new List<String>();
            }
            // This placeholder child shows a "Searching..." state between slides. createCommand
            // replaces it with the current slide's command and puts a new placeholder back after
            // each conversion.
            c.progressCommand = new Command();
            c.progressCommand.InputSlide = new SlideData();
            c.progressCommand.ProgressText = App.returnStatusText(ConvertStatus.Searching) + "...";
            c.progressCommand.OutputFile = "";
            c.isSubFolderConverting = true;
            // Both counters start at zero and are rewritten by createCommand after each converted
            // slide.
            c.FolderInfo = Converter.Properties.Resources.labelConvertStatusFinished + ": " + "0 " + Converter.Properties.Resources.labelConvertStatusFailed + ": " + "0";
            if (c.InputType == FileType.FT_LOCAL)
            {
                convertLocalFolder(c);
            }
            else if (c.InputType == FileType.FT_SERVER)
            {
                convertServerFolder(c);
            }
            // The same command object is returned as the result, so the completion handler reads
            // the results collected during the walk.
            e.Result = c;
        }

        private void bwLister_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs when the folder walk ends and sets the folder command's final status. The status is
        /// Stopped if a stop was requested, Error if at least one slide or folder failed, and
        /// Finished otherwise.
        /// </summary>
        private void bwLister_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Command c = e.Result as Command;
            
            if (m_bStopAll)
            {
                c.Status = ConvertStatus.Stopped;
                c.ProgressText = App.returnStatusText(c.Status);
                c.UpdateQueueNodeConversionStatus();
            }
            else
            {
                if (c.errorcommands.Count() != 0)
                {
                    c.Status = ConvertStatus.Error;
                    c.ProgressText = App.returnStatusText(c.Status);
                    c.UpdateQueueNodeConversionStatus();
                }
                else
                {
                    // Only a fully successful folder command has its queue node deleted. A stopped
                    // or failed command keeps its node, with the updated status written to it.
                    c.Status = ConvertStatus.Finished;
                    c.ProgressText = App.returnStatusText(c.Status);
                    c.DeleteQueueNode();
                }
            }
            c.isSubFolderConverting = false;
            c.progressCommand = null;
            // Final tally: for example, 12 finished slides and 2 failures give the finished label
            // with 12 and the failed label with 2.
            c.FolderInfo = Converter.Properties.Resources.labelConvertStatusFinished + ": " + c.finishcommands.Count().ToString() + " " + Converter.Properties.Resources.labelConvertStatusFailed + ": " + c.errorcommands.Count().ToString();

            InitDeleteButton();
            InitBtnDeleteFinished();

            // The queue is saved before finished entries are removed. ConvertNext then continues
            // after this command's current position in m_Commands.
            QueueDocument.Instance.Save(); //save pending commands
            RemoveFinishedFromQueueByCallingType(c);

            ConvertNext(m_Commands.IndexOf(c));
        }

        /// <summary>
        /// Toggles the whole run. When idle it starts with the first command; while converting it
        /// requests a stop of all conversions instead. m_Commands must hold at least one command,
        /// because the first entry is read directly.
        /// </summary>
        public void startListConvert()
        {
            if (!m_bIsConverting)
            {
                m_bIsConverting = true;
                progressAllValue.Value = 0;
                // The bar's maximum is the number of commands, so it is full once ConvertNext has
                // counted past the last one.
                progressAllValue.Maximum = m_Commands.Count();
                progressAllValue.Tag = 0 + "/" + m_Commands.Count();
                // If the first command is skipped, ConvertNext(0) continues from index 1 under the
                // same auto-start rule.
                m_cmdCurrent = m_Commands[0];
                m_bStopAll = false;
                // While a run is active, the same button shows the stop icon and text.
                string assemblyName = this.GetType().Assembly.GetName().Name;
                string uriStr = String.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/Buttons/stop.png");
                startButtonImage.Source = new BitmapImage(new Uri(uriStr));
                startButtonText.Text = Converter.Properties.Resources.labelButtonStopConverting;

                if (m_cmdCurrent.Status != ConvertStatus.Finished &&
                    m_cmdCurrent.Status != ConvertStatus.NotConnected)
                {
                    if (m_bIsAutoStart)
                    {
                        if (m_cmdCurrent.Status == ConvertStatus.Queued)
                        {
                            StartConvertingSlide(m_cmdCurrent);
                        }
                        else
                        {
                            ConvertNext(0);
                        }
                    }
                    else
                    {
                        StartConvertingSlide(m_cmdCurrent);
                    }
                }
                else
                {
                    ConvertNext(0);
                }
            }
            else
            {
                // The button stays disabled while a stop is pending; ConvertNext re-enables it
                // when it reaches the end of the list.
                StopAllConversions();
                btnStartStopConversion.IsEnabled = false;
            }
        }

        /// <summary>
        /// Konvertiert alle Dateien im Quellordner die konvertiert werden müssen
        /// </summary>
        public void convertLocalFolder(Command c)
        {
            // outputfolder is the parent under which the top-level output is created: the local
            // folder path for local output, or the server folder id for server output.
            String outputfolder = "";
            if (c.OutputType == FileType.FT_LOCAL)
            {
                outputfolder = c.OutputFolder;
            }
            else
            {
                outputfolder = c.OutputServerFolder.id;
            }
            // The shared path uses "/" for server output and "\" otherwise, as in every other
            // place that extends m_strOutputFolder.
            String slash = "\\";
            if (c.OutputType == FileType.FT_SERVER)
            {
                slash = "/";
            }
            // Path tracking starts at the output folder plus the input folder's name, so "D:\out"
            // with input "Case1" gives "D:\out\Case1".
            m_strOutputFolder = c.OutputFolder + slash + c.InputSlide.name;
            m_strOutputFolderCorrected = m_strOutputFolder;
            //check whether the folder exists!
            string strTimeStamp = string.Empty;
            // One timestamp serves both paths. If "D:\out\Case1" already exists, both become
            // "D:\out\Case1_" followed by the same 17 digits.
            AddTimeStamp(ref strTimeStamp);
            if (Directory.Exists(m_strOutputFolder))
            {
                m_strOutputFolder = m_strOutputFolder + strTimeStamp;
            }

            if (Directory.Exists(m_strOutputFolderCorrected))
            {
                m_strOutputFolderCorrected = m_strOutputFolderCorrected + strTimeStamp;
            }

            SlideSearchLocal(c, c.InputSlide.path, outputfolder);
        }

        /// <summary>
        /// Konvertiert alle Dateien im Quellordner die konvertiert werden müssen
        /// </summary>
        public void convertServerFolder(Command c)
        {
            String outputfolder = "";
            if (c.OutputType == FileType.FT_LOCAL)
            {
                outputfolder = c.OutputFolder;
            }
            else
            {
                outputfolder = c.OutputServerFolder.id;
            }
            // No input folder name is appended here. createOutputDirectoryPath for FolderData
            // appends each folder's name, including the top one, as the walk enters that folder.
            m_strOutputFolder = c.OutputFolder;
            m_strOutputFolderCorrected = m_strOutputFolder;
            SlideSearchServer(c, c.InputServerFolder, outputfolder);
        }

        /// <summary>
        /// Rekursives konvertieren in einem lokalen Ordner
        /// </summary>
        /// <param name="sDir"></param>
        public void SlideSearchLocal(Command c, string sDir, string parentoutput)
        {
            // Visits one local directory: gets its output parent, converts matching files, then
            // checks and recurses into each subdirectory. For MRXS and DICOM a slide is a
            // directory, so files are ignored and subdirectories are tested instead. Stop requests
            // are checked between entries, so a stop ends the walk after the current slide.
            try
            {
                if (!Directory.Exists(sDir)) { return; }
                if (m_bStopAll)
                {
                    return;
                }

                String slash = "\\";
                if (c.OutputType == FileType.FT_SERVER)
                {
                    slash = "/";
                }

                // actualoutputfolder is the parent passed on to this directory's slides and
                // subdirectories. For server output it is what CreateFolder2 returned; for local
                // output it is a combined path.
                string actualoutputfolder = createOutputDirectoryPath(sDir, c, parentoutput);

                if (c.InputFormat != SlideFormat.MRXS && c.InputFormat != SlideFormat.DICOM)
                {
                    foreach (string filename in Directory.GetFiles(sDir))
                    {
                        if (m_bStopAll)
                        {
                            break;
                        }

                        // Entries whose lowercased path contains the recycle bin folder are
                        // ignored.
                        if (!filename.ToLower().Contains("$recycle.bin"))
                        {
                            FileInfo fileinfo = new FileInfo(filename);

                            if (isSlideValid(filename, c.InputFormat))
                            {
                                SlideData sd = new SlideData() { path = filename, name = fileinfo.Name };

                                // The shared path is extended by the file name only for the
                                // duration of createCommand. For example, "D:\out\Case1" becomes
                                // "D:\out\Case1\a.svs" and is then restored, so the next file
                                // starts again from the directory's path.
                                String oldstrOutputFolder = m_strOutputFolder;
                                m_strOutputFolder = m_strOutputFolder + slash + fileinfo.Name;
                                m_strOutputFolderCorrected = m_strOutputFolder;
                                createCommand(c, sd, actualoutputfolder);
                                m_strOutputFolder = oldstrOutputFolder;
                                m_strOutputFolderCorrected = m_strOutputFolder;
                            }
                        }
                    }
                }

                if (m_bStopAll)
                {
                    return;
                }

                // Saved so that each subdirectory starts from this directory's output path,
                // whatever the previous subdirectory's recursion appended.
                String oldstrOutputFolder1 = m_strOutputFolder;
                //rekursives durchsuchen des Ordners
                foreach (string folder in Directory.GetDirectories(sDir))
                {
                    if (m_bStopAll)
                    {
                        break;
                    }

                    FileInfo fileinfo = new FileInfo(folder);
                    // The subdirectory's name is appended before both the slide check and the
                    // recursion. A slide folder's output, and anything found below it, is
                    // therefore placed under that name.
                    String oldstrOutputFolder2 = m_strOutputFolder = m_strOutputFolder + slash + fileinfo.Name;
                    m_strOutputFolderCorrected = m_strOutputFolder;

                    // For folder formats the subdirectory itself may be a slide and is converted
                    // as one. The recursion below still runs for it, so slide folders are also
                    // searched for further content.
                    if (c.InputFormat == SlideFormat.MRXS || c.InputFormat == SlideFormat.DICOM)
                    {
                        if (isSlideValid(folder, c.InputFormat))
                        {
                            SlideData sd = new SlideData() { path = folder, name = fileinfo.Name };
                            createCommand(c, sd, actualoutputfolder);
                            m_strOutputFolder = oldstrOutputFolder2;
                            m_strOutputFolderCorrected = m_strOutputFolder;
                        }
                    }

                    // Recurses with this directory's output parent, so the subdirectory's own
                    // output is created inside it.
                    SlideSearchLocal(c, folder, actualoutputfolder);

                    // Restores this directory's path before the next sibling is visited.
                    m_strOutputFolder = oldstrOutputFolder1;
                    m_strOutputFolderCorrected = m_strOutputFolder;
                }
            }
            catch (Exception e)
            {
                // Any failure while listing this directory or creating its output is recorded as
                // one FOLDER error for sDir, and the rest of this directory is abandoned. A
                // failure inside a subdirectory is caught by that subdirectory's own call, so its
                // siblings still run.
                Console.WriteLine(e.Message);
                SubCommand sc = new SubCommand();
                sc.format = SlideFormat.FOLDER;
                sc.path = sDir;
                sc.errormessage = Converter.Properties.Resources.labelErrorCreationFailed;
                c.errorcommands.Add(sc);
            }
        }

        /// <summary>
        /// Rekursives konvertieren in einem remote folder
        /// </summary>
        /// <param name="folder"></param>
        public void SlideSearchServer(Command c, FolderData folder, string parentoutput)
        {
            // Server version of the walk. It gets the output parent for this server folder, which
            // also extends the shared path fields, then handles the folder's slides and subfolders
            // with that parent, checking for a stop between steps. A failure is recorded as one
            // FOLDER error with the folder's path, or with an empty path when folder is null.
            try
            {
                string actualoutputfolder = createOutputDirectoryPath(folder, c, parentoutput);
                if (m_bStopAll)
                {
                    return;
                }

                //aktuelles verzeichnis durchsuchen
                convertSearchServerSlide(c, folder, actualoutputfolder);

                if (m_bStopAll)
                {
                    return;
                }

                // Rekursiv Unterordner suchen
                convertSearchServerSubfolder(c, folder, actualoutputfolder);
            }
            catch (System.Exception ex)
            {
                SubCommand sc = new SubCommand();
                sc.format = SlideFormat.FOLDER;
                sc.path = folder == null ? string.Empty : folder.path;
                sc.errormessage = Converter.Properties.Resources.labelErrorCreationFailed;
                c.errorcommands.Add(sc);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a path is a slide of the requested format. MRXS and DICOM need an
        /// existing directory; the other formats need an existing file. MRXS requires exactly one
        /// Slidedat.ini in the directory, while DICOM and ROCHE ask m_FormatChecker. NDPI, SVS,
        /// TIFF and JPG compare the extension, lowercased and without its dot, against their lists,
        /// so "C:\s\A.SVS" is tested as "svs" against aperio_ext. Any other format, and any path
        /// containing the recycle bin folder, gives false.
        /// </summary>
        private bool isSlideValid(string path, SlideFormat format)
        {
            bool retval = false;
            if (!path.ToLower().Contains("$recycle.bin"))
            {
                switch (format)
                {
                    case SlideFormat.MRXS:
                        DirectoryInfo info = new DirectoryInfo(path);
                        if (info.Exists &&
                            info.GetFiles("Slidedat.ini").Count() == 1)
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.DICOM:
                        DirectoryInfo info2 = new DirectoryInfo(path);
                        if (info2.Exists &&
                            m_FormatChecker.GetSlideFormat(path) == SlideFormat.DICOM)
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.NDPI:
                        FileInfo finfo = new FileInfo(path);
                        if (finfo.Exists &&
                            hamamatsu_ext.Contains(Path.GetExtension(path).ToLower().TrimStart('.')))
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.SVS:
                        FileInfo finfo2 = new FileInfo(path);
                        if (finfo2.Exists &&
                            aperio_ext.Contains(Path.GetExtension(path).ToLower().TrimStart('.')))
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.TIFF:
                        FileInfo tiffinfo = new FileInfo(path);
                        if (tiffinfo.Exists &&
                            tiff_ext.Contains(Path.GetExtension(path).ToLower().TrimStart('.')))
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.JPG:
                        FileInfo jpegInfo = new FileInfo(path);
                        if (jpegInfo.Exists &&
                            image_ext.Contains(Path.GetExtension(path).ToLower().TrimStart('.')))
                        {
                            retval = true;
                        }
                        break;
                    case SlideFormat.ROCHE:
                        FileInfo rocheinfo = new FileInfo(path);
                        if (rocheinfo.Exists &&
                            m_FormatChecker.GetTiffFormat(path) == SlideFormat.ROCHE)
                        {
                            retval = true;
                        }
                        break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Builds and runs a child command for one found slide, then records the outcome on the
        /// folder command c. The caller must already have extended m_strOutputFolder and
        /// m_strOutputFolderCorrected by the slide's name, because generateOutputPath reads them.
        /// outputserverfolderid is the parent obtained for the slide's directory.
        /// </summary>
        public void createCommand(Command c, SlideData slide, string outputserverfolderid)
        {
            Command pc = new Command();
            pc.Status = ConvertStatus.InProgress;
            pc.ProgressText = App.returnStatusText(pc.Status);
            pc.OutputFolder = c.OutputFolder;

            pc.InputSlide = slide;
            pc.isFolderAdd = true;
            pc.InputFormat = c.InputFormat;
            pc.OutputFormat = c.OutputFormat;
            pc.OutputServerFolderType = c.OutputServerFolderType;
            
            // Generate OutputPath
            generateOutputPath(c, pc);

            pc.conversionStart = DateTime.Now;
            pc.InputType = c.InputType;
            pc.OutputType = c.OutputType;
            pc.InputConnection = c.InputConnection;
            pc.OutputConnection = c.OutputConnection;

            // The output folder data is copied field by field into a new FolderData whose id is
            // replaced by outputserverfolderid. Each slide thus targets the parent obtained for
            // its own directory, while c.OutputServerFolder keeps its id. When c has no output
            // server folder, an empty FolderData is used.
            FolderData fordata = new FolderData();

            if (c.OutputServerFolder != null)
            {
                fordata.barcode = c.OutputServerFolder.barcode;
                fordata.ccdata = c.OutputServerFolder.ccdata;
                fordata.description = c.OutputServerFolder.description;
                fordata.directorypath = c.OutputServerFolder.directorypath;
                fordata.displayname = c.OutputServerFolder.displayname;
                fordata.folderhierarchy = c.OutputServerFolder.folderhierarchy;
                fordata.folderloaded = c.OutputServerFolder.folderloaded;
                fordata.id = outputserverfolderid;
                fordata.IsExpanded = c.OutputServerFolder.IsExpanded;
                fordata.IsSelected = c.OutputServerFolder.IsSelected;
                fordata.Items = c.OutputServerFolder.Items;
                fordata.name = c.OutputServerFolder.name;
                fordata.parent = c.OutputServerFolder.parent;
                fordata.password = c.OutputServerFolder.password;
                fordata.path = c.OutputServerFolder.path;
                fordata.read = c.OutputServerFolder.read;
                fordata.save = c.OutputServerFolder.save;
                fordata.secureconnection = c.OutputServerFolder.secureconnection;
                fordata.servername = c.OutputServerFolder.servername;
                fordata.serverpath = c.OutputServerFolder.serverpath;
                fordata.sessionid = c.OutputServerFolder.sessionid;
                fordata.Slides = c.OutputServerFolder.Slides;
                fordata.slidesloaded = c.OutputServerFolder.slidesloaded;
                fordata.type = c.OutputServerFolder.type;
                fordata.underdelete = c.OutputServerFolder.underdelete;
                fordata.username = c.OutputServerFolder.username;
                fordata.write = c.OutputServerFolder.write;
            }

            pc.OutputServerFolder = fordata;
            pc.OutputServerFolderType = c.OutputServerFolderType;
            pc.OutputServerPath = c.OutputServerPath;
            pc.InputServerFolder = c.InputServerFolder;

            //add some Properties to new Command from original Command
            addPropertiesToNewFromCommand(c, pc);

            // Set as progressCommand so the folder entry shows the slide being converted.
            c.progressCommand = pc;
            m_cmdCurrent = pc;
            // Counts every slide found, including slides skipped below as already converted.
            c.subfoldercount++;
            //already converted = bool
            bool bAlreadyConverted = false;
            // Finished slides are keyed by local path for local input and by slide id for server
            // input. A slide whose key is already in finishcommands, for example from an earlier
            // run of this folder command, is not converted again.
            if (c.finishcommands != null)
            {
                if (c.InputType == FileType.FT_LOCAL)
                {
                    if (c.finishcommands.Count(x => x.ToString() == pc.InputSlide.path) > 0)
                    {
                        bAlreadyConverted = true;
                    }
                }
                else
                {
                    if (c.finishcommands.Count(x => x.ToString() == pc.InputSlide.id) > 0)
                    {
                        bAlreadyConverted = true;
                    }
                }

            }

            if (!bAlreadyConverted)
            {
                // Each slide runs InitConverter, then DoConvert, then CleanupConvert, in that
                // order. The connections are taken from the child command and are null when none
                // is set.
                InitConverter();
                //Get server connections
                ClCHand.wrapper.SeClientConnectionHandler inputconn = pc.InputConnection == null ? null : pc.InputConnection.client;
                ClCHand.wrapper.SeClientConnectionHandler outputconn = pc.OutputConnection == null ? null : pc.OutputConnection.client;

                pc = DoConvert(pc, inputconn, outputconn);
                inputconn = null;
                outputconn = null;

                CleanupConvert(pc);

                // An Error adds one entry with the slide's display path and message. Finished and
                // Warning both count as success and add the slide's key only if it is not already
                // listed, so a repeated slide is counted once.
                if (pc.Status == ConvertStatus.Error)
                {
                    SubCommand sc = new SubCommand();
                    sc.format = pc.InputFormat;
                    sc.path = pc.InputSlide.displaypath;
                    sc.errormessage = pc.errormessage;
                    c.errorcommands.Add(sc);
                }
                if (pc.Status == ConvertStatus.Finished || pc.Status == ConvertStatus.Warning)
                {
                    if (c.InputType == FileType.FT_LOCAL)
                    {
                        if (c.finishcommands.Count(x => x.ToString() == pc.InputSlide.path) == 0)
                        {
                            c.finishcommands.Add(pc.InputSlide.path);
                        }
                    }
                    else
                    {
                        if (c.finishcommands.Count(x => x.ToString() == pc.InputSlide.id) == 0)
                        {
                            c.finishcommands.Add(pc.InputSlide.id);
                        }
                    }
                }

                // After each conversion the counters are refreshed and a new "Searching..."
                // placeholder is shown until the next slide.
                c.FolderInfo = Converter.Properties.Resources.labelConvertStatusFinished + ": " + c.finishcommands.Count().ToString() + " " + Converter.Properties.Resources.labelConvertStatusFailed + ": " + c.errorcommands.Count().ToString();
                c.progressCommand = new Command();
                c.progressCommand.InputSlide = new SlideData();
                c.progressCommand.ProgressText = App.returnStatusText(ConvertStatus.Searching) + "...";
                c.progressCommand.OutputFile = "";
            }
        }

        /// <summary>
        /// Derives the child's OutputFile and OutputFolder from the shared path fields, which at
        /// this point end with the slide's name. Local output uses the corrected path. Server
        /// output uses the raw path for the file and cuts off its last element for the folder.
        /// </summary>
        public void generateOutputPath(Command c, Command pc)
        {
            // Outputfile generieren
            if (c.OutputType == FileType.FT_LOCAL)
            {
                // For local output, "D:\out\Case1\a.svs" gives OutputFolder "D:\out\Case1".
                pc.OutputFile = m_strOutputFolderCorrected;
                FileInfo fi = new FileInfo(pc.OutputFile);
                pc.OutputFolder = fi.Directory.FullName;
            }
            else
            {
                pc.OutputFile = m_strOutputFolder;
                String slash = "\\";
                if (c.OutputType == FileType.FT_SERVER)
                {
                    slash = "/";
                }
                String[] separator = { slash };
                // For example, "X/Case1/a.svs" splits into "X", "Case1" and "a.svs". The last
                // element starts at index 8, so the first 7 characters, "X/Case1", become the
                // folder without the trailing separator. A path with no elements, or whose last
                // element starts at 0, throws inside the try and leaves the folder empty.
                String[] allElementsCorrected = m_strOutputFolderCorrected.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    pc.OutputFolder = pc.OutputFile.Substring(0, m_strOutputFolderCorrected.LastIndexOf(allElementsCorrected.Last()) - 1);
                }
                catch
                {
                    pc.OutputFolder = String.Empty;
                }
            }

            // When a file-based slide is written as MRXS, the input extension is dropped, so
            // "D:\out\Case1\a.svs" becomes "D:\out\Case1\a". In every other case the name,
            // including any input extension, stays in front of the extension added next.
            if (c.InputFormat != SlideFormat.MRXS && c.InputFormat != SlideFormat.DICOM && c.OutputFormat == SlideFormat.MRXS)
            {
                String filenameonly = Path.GetFileNameWithoutExtension(pc.OutputFile);
                pc.OutputFile = Path.Combine(pc.OutputFolder, filenameonly);
            }

            pc.OutputFile += GetOutputExtension(pc.OutputFormat);
        }

        /// <summary>
        /// Fehlende Ordner erstellen und den erstellten Ordnerpfad zurückliefern
        /// </summary>
        /// <param name="actualpath"></param>
        public string createOutputDirectoryPath(string actualpath, Command c, string parent)
        {
            // Returns the parent for the contents of a local input directory. Local-to-server
            // output, unless barcode parsing is selected, creates a server folder and returns what
            // CreateFolder2 gave. Local-to-local output returns the combined path without creating
            // it. Barcode parsing returns null, and directories that are MRXS or DICOM slides,
            // like any other combination, return an empty string.
            string foldername = new DirectoryInfo(actualpath).Name;

            if (c.InputType == FileType.FT_LOCAL &&
                c.OutputType == FileType.FT_SERVER &&
                c.OutputServerFolderType != ServerFolderType.SFT_CCBARCODEPARSE)
            {
                if (!isSlideValid(actualpath, SlideFormat.MRXS) &&
                    !isSlideValid(actualpath, SlideFormat.DICOM))
                {
                    string foldertype = "";
                    int folderid = 0;
                    string folderdescription = foldername;
                    CaseCenterMetadata md = new CaseCenterMetadata();
                    // Stored metadata for the directory, when present, supplies the description, a
                    // numeric folder id and the folder type; a non-numeric id leaves 0. Without
                    // metadata, the directory name, id 0 and an empty type are used.
                    object[] data = md.readFolderData(actualpath);

                    if (data != null)
                    {
                        folderdescription = data[0].ToString();
                        Int32.TryParse(data[1].ToString(), out folderid);
                        foldertype = data[2].ToString();
                    }

                    ClCHand.wrapper.SeClientConnectionHandler outputconn = GetOutputConnection(c);
                    
                    if (outputconn == null)
                    {
                        throw new Exception("Output Connection Failed");
                    }

                    ClCHand.wrapper.ISeClientConnectionHandler8 outputconn8 = (ClCHand.wrapper.ISeClientConnectionHandler8)outputconn;
                    
                    string folderpath = string.Empty;

                    try
                    {
                        folderpath = outputconn8.CreateFolder2(parent, folderdescription, "", "", "", folderid, foldertype);
                    }
                    catch(System.Exception ex)
                    {
                        // On failure, the connection is removed from the pool when its HResult
                        // marks the slot as expired or missing. A fresh connection is then
                        // obtained, by reattaching the stored session id if there is one or
                        // otherwise by reconnecting with the stored credentials, and the creation
                        // is tried exactly once more.
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputconn);

                        if (c.OutputServerFolder.sessionid != null)
                        {
                            outputconn = ConnectionPoolSingleton.Instance.AttachSession(c.OutputServerFolder.sessionid, c.OutputServerFolder.servername, c.OutputServerFolder.secureconnection);
                        }
                        else
                        {
                            ConnectionPoolSingleton.Instance.RemoveConnection(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.secureconnection);

                            String strOutputServer;
                            String strId;
                            ConnectionPool.ConnectionResult

                            connectionresult;
                            outputconn = ConnectionPoolSingleton.Instance.ConnectServer(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.password, c.OutputServerFolder.secureconnection, out strOutputServer, out strId, out connectionresult);
                        }

                        if (outputconn == null)
                        {
                            throw new Exception("AttachSession or ConnectServer Failed");
                        }

                        outputconn8 = (ClCHand.wrapper.ISeClientConnectionHandler8)outputconn;

                        try
                        {
                            folderpath = outputconn8.CreateFolder2(parent, folderdescription, "", "", "", folderid, foldertype);
                        }
                        catch
                        {
                            throw new Exception("CreateFolder2 Failed");
                        }
                    }

                    // An empty result also counts as failure. Every exception thrown here reaches
                    // SlideSearchLocal's catch and is recorded as a FOLDER error for that
                    // directory.
                    if(folderpath == string.Empty)
                    {
                        throw new Exception("FolderNotCreated");
                    }

                    return folderpath;
                }
            }
            else if (c.InputType == FileType.FT_LOCAL &&
                c.OutputType == FileType.FT_LOCAL &&
                !isSlideValid(actualpath, SlideFormat.MRXS) &&
                !isSlideValid(actualpath, SlideFormat.DICOM))
            {
                // Local output only combines the names, so parent "D:\out" and "Sub" give
                // "D:\out\Sub"; no directory is created here.
                return Path.Combine(parent, foldername);
            }

            if(c.OutputServerFolderType == ServerFolderType.SFT_CCBARCODEPARSE)
            {
                return null;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fehlende Ordner erstellen und den erstellten Ordnerpfad zurückliefern
        /// </summary>
        /// <param name="actualfolder"></param>
        public string createOutputDirectoryPath(FolderData actualfolder, Command c, string parent)
        {
            // Counterpart for server input. It extends the shared path fields by the folder's name
            // and reads the folder's attributes from the input server. It then creates the output
            // folder locally or on the output server and returns it as the parent for the folder's
            // contents.
            string foldername = actualfolder.name;
            // Every character that is invalid in a file name or path goes into one regex character
            // class and is replaced by "_". "A:B" therefore becomes "A_B" in the corrected path,
            // while the raw path keeps the name unchanged.
            String strInvalidChars = new String(Path.GetInvalidFileNameChars()) + new String(Path.GetInvalidPathChars());
            Regex rgx = new Regex(String.Format("[{0}]", Regex.Escape(strInvalidChars)));

            String slash = "\\";
            if (c.OutputType == FileType.FT_SERVER)
            {
                slash = "/";
            }
            m_strOutputFolder = m_strOutputFolder + slash + actualfolder.name;
            m_strOutputFolderCorrected = m_strOutputFolderCorrected + slash + rgx.Replace(actualfolder.name, "_");

            if (c.InputType == FileType.FT_SERVER &&
                c.OutputType == FileType.FT_LOCAL)
            {
                // Only local output uses the sanitized name for the directory it creates.
                foldername = rgx.Replace(foldername, "_");
            }

            int foldertypeid = 0;
            string foldertypedescription = string.Empty;

            ClCHand.wrapper.SeClientConnectionHandler inputconn = GetInputConnection(c);
            
            if (inputconn == null)
            {
                throw new Exception("Input connection failed.");
            }

            ClCHand.wrapper.ISeClientConnectionHandler2 cch2 = (ClCHand.wrapper.ISeClientConnectionHandler2)inputconn;

            // Attributes 1 to 8 are requested. The values at [1, 6] and [1, 7] are read below as
            // foldertypeid and foldertypedescription, and int.Parse throws if the first is not a
            // whole number.
            int[] folderAttributeIDs = { 1,2,3,4,5,6,7,8 };
            object folderAttributeNames;
            object folderAttributeValues;
            object folderAttributeValueTypes;

            try
            {
                cch2.GetFolderParams(actualfolder.id, folderAttributeIDs, out folderAttributeNames, out folderAttributeValues, out folderAttributeValueTypes);
            }
            catch (System.Exception ex)
            {
                // Same recovery as for output folder creation: prune an expired connection,
                // reattach by session id or reconnect with credentials, and retry the call once.
                ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, inputconn);

                if (c.InputSlide.sessionid != null)
                {
                    inputconn = ConnectionPoolSingleton.Instance.AttachSession(c.InputSlide.sessionid, c.InputSlide.servername, c.InputSlide.secureconnection);
                }
                else
                {
                    ConnectionPoolSingleton.Instance.RemoveConnection(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection);

                    String strInputServer;
                    String strId;
			  ConnectionPool.ConnectionResult connectionresult;
                    inputconn = ConnectionPoolSingleton.Instance.ConnectServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.password, c.InputSlide.secureconnection, out strInputServer, out strId, out connectionresult);
                }

                if (inputconn == null)
                {
                    throw new Exception("AttachSession or ConnectServer Failed");
                }

                cch2 = (ClCHand.wrapper.ISeClientConnectionHandler2)inputconn;

                try
                {
                    cch2.GetFolderParams(actualfolder.id, folderAttributeIDs, out folderAttributeNames, out folderAttributeValues, out folderAttributeValueTypes);
                }
                catch
                {
                    throw new Exception("GetFolderParams Failed");
                }
            }

            cch2 = null;
            object[,] values = folderAttributeValues as object[,];

            foldertypeid = int.Parse(values[1, 6].ToString());
            foldertypedescription = values[1, 7].ToString();

            //CM - to Local
            if (c.InputType == FileType.FT_SERVER &&
                c.OutputType == FileType.FT_LOCAL)
            {
                // One stamp is shared, but the two shared paths and the created directory each get
                // the "_" plus 17-digit suffix only if their own path already exists.
                string strTimeStamp2 = string.Empty;
                AddTimeStamp(ref strTimeStamp2);
                if (Directory.Exists(m_strOutputFolder))
                {
                    m_strOutputFolder = m_strOutputFolder + strTimeStamp2;
                }

                if (Directory.Exists(m_strOutputFolderCorrected))
                {
                    m_strOutputFolderCorrected = m_strOutputFolderCorrected + strTimeStamp2;
                }

                string path = Path.Combine(parent, foldername);
                if (Directory.Exists(path))
                {
                    path = path + strTimeStamp2;
                }

                // The type read from the server is stored as folder metadata inside the newly
                // created directory, and that directory's path is returned as the parent.
                Directory.CreateDirectory(path);
                actualfolder.ccdata = new CaseCenterFolderData();
                actualfolder.ccdata.type = (FolderType)foldertypeid;
                actualfolder.ccdata.description = foldertypedescription;
                CaseCenterMetadata md = new CaseCenterMetadata();
                md.writeFolderData(path, actualfolder);

                return path;
            }
            //CM - to CM
            else if (c.InputType == FileType.FT_SERVER &&
                c.OutputType == FileType.FT_SERVER &&
                c.OutputServerFolderType != ServerFolderType.SFT_CCBARCODEPARSE)
            {
                // Server-to-server output creates the folder under parent with the source folder's
                // name and type. Unlike the local-input overload, there is no reconnect and retry:
                // any failure prunes an expired connection and throws.
                ClCHand.wrapper.SeClientConnectionHandler outputconn = GetOutputConnection(c);
                if (outputconn == null)
                {
                    throw new Exception("Output Connection Failed");
                }

                ClCHand.wrapper.ISeClientConnectionHandler8 outputconn8 = (ClCHand.wrapper.ISeClientConnectionHandler8)outputconn;
                string folderpath = string.Empty;
                try
                {
                    folderpath = outputconn8.CreateFolder2(parent, foldername, string.Empty, string.Empty, string.Empty, foldertypeid, foldertypedescription);
                }
                catch (System.Exception ex)
                {
                    ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outputconn);
                    throw new Exception("CreateFolder2 Failed");
                }

                if (folderpath == string.Empty)
                {
                    throw new Exception("FolderNotCreated");
                }

                return folderpath;
            }
            else if (c.OutputServerFolderType == ServerFolderType.SFT_CCBARCODEPARSE)
            {
                // With barcode parsing no output folder is created, and null is returned as the
                // parent.
                return null;
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies the folder command's conversion options onto the child, so every slide in the
        /// folder is converted with the same settings as the folder command.
        /// </summary>
        private void addPropertiesToNewFromCommand(Command c, Command pc)
        {
            //add some Properties to new Command from original Command
            pc.swTiffCompressionChange = c.swTiffCompressionChange;
            pc.swTiffCompressionRate = c.swTiffCompressionRate;
            pc.swTiffCompressionType = c.swTiffCompressionType;
            pc.swTiledTiffCompressionType = c.swTiledTiffCompressionType;
            pc.swTiledTiffCompressionRate = c.swTiledTiffCompressionRate;
            pc.swTiledTiffColor = c.swTiledTiffColor;
            pc.swTiledTiffFileGeneration = c.swTiledTiffFileGeneration;
            pc.swTiffType = c.swTiffType;
            pc.swTiffZeroBasedIndex = c.swTiffZeroBasedIndex;
            pc.swHamaBrightness = c.swHamaBrightness;
            pc.swHamaContrast = c.swHamaContrast;
            pc.swHamaGamma = c.swHamaGamma;
            pc.swOutputTileSize = c.swOutputTileSize;
            pc.swRotate = c.swRotate;
            pc.swTransferOnly = c.swTransferOnly;
            pc.swDeleteInput = c.swDeleteInput;
            pc.swDicomMaxFrame = c.swDicomMaxFrame;
            pc.swDicomBasicOffset = c.swDicomBasicOffset;
            pc.swDicomDepthAcc = c.swDicomDepthAcc;
            pc.swDicomOpticalPath = c.swDicomOpticalPath;
            pc.swDicomOpticalRef = c.swDicomOpticalRef;
            pc.swDicomPixelAcc = c.swDicomPixelAcc;
            pc.swDicomPlanePos = c.swDicomPlanePos;
            pc.swDicomTilePool = c.swDicomTilePool;
            pc.swDicomUtcBias = c.swDicomUtcBias;
            pc.swDicomXYAcc = c.swDicomXYAcc;
            pc.swXResolution = c.swXResolution;
            pc.swYResolution = c.swYResolution;
            pc.swArchiveAnnotations = c.swArchiveAnnotations;
            pc.swExportAnnotationMetadata = c.swExportAnnotationMetadata;
            pc.swBarcodeParseRegex = c.swBarcodeParseRegex;
            pc.swZoomlevelResolution = c.swZoomlevelResolution;
            pc.swCopyOrganStaining = c.swCopyOrganStaining;
            pc.swAlwaysJpegInMrxsOutput = c.swAlwaysJpegInMrxsOutput;
            pc.swJpegInMrxsCompressionRate = c.swJpegInMrxsCompressionRate;
            pc.swAnonymizeSlide = c.swAnonymizeSlide;
        }
    }
}
