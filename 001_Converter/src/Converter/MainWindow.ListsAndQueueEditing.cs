/*
 * Scans a chosen input folder for slides in the selected format, keeps the two file lists and
 * their select-all checkboxes in step, and adds, edits or deletes conversion commands in the
 * queue. Scans run on BackgroundWorkers registered in m_listBackgroundWorkers, while the UI shows
 * a spinner. Queue changes touch both m_Commands and the shared QueueDocument, which is saved
 * after each change. Editing rebuilds a command from the Switches dialog and puts it back at the
 * same index. Server folder refresh and restore turn the browsing controls off, then hand off to a
 * worker whose completion handler selects the folder or turns browsing back on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ConverterService;
using System.IO;
using System.ComponentModel;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Converter
{
    public partial class MainWindow : Window
    {        
        /// <summary>
        /// Starts a background scan of path for the given input format. MRXS and DICOM use the
        /// folder worker with fast format checking turned on and focused on that format; its
        /// arguments are { path, format, recursive }. NDPI, SVS, ROCHE, TIFF and JPG use the file
        /// worker with fast checking turned off; its arguments are { path, extension array, label,
        /// recursive }. Any other format starts no scan. In every case InitSelectAll still runs at
        /// the end.
        /// </summary>
        public void FilterInput(SlideFormat inputformat, string path)
        {
            // When the combobox is null no scan starts, but the select-all reset below still runs.
            if (comboboxInputFormat != null)
            {
                switch (inputformat)
                {
                    case SlideFormat.MRXS:

                        // Folder-based formats turn fast checking on and point the checker at this
                        // format before the worker starts, so the scan uses those settings.
                        m_FormatChecker.FastFormatChecking(true);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.MRXS);
                        // The spinner is shown and the list hidden before the scan starts; nothing
                        // in this method reverses that.
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;

                        var backgroundWorkerFolder1 = new BackgroundWorker();
                        // Cancellation support, together with registering the worker in
                        // m_listBackgroundWorkers, lets other code that holds the list ask a
                        // running scan to stop.
                        backgroundWorkerFolder1.WorkerSupportsCancellation = true;
                        m_listBackgroundWorkers.Add(backgroundWorkerFolder1);
                        backgroundWorkerFolder1.DoWork += new DoWorkEventHandler(backgroundWorkerFolder_DoWork);
                        backgroundWorkerFolder1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFolder_RunWorkerCompleted);
                        // IsRecursive() is read here on the UI thread, so the worker keeps the
                        // value it had at the start even if the setting changes during the scan.
                        backgroundWorkerFolder1.RunWorkerAsync(new object[] { path, inputformat, IsRecursive() });

                        break;

                    case SlideFormat.DICOM:

                        m_FormatChecker.FastFormatChecking(true);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.DICOM);
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;

                        var backgroundWorkerFolder2 = new BackgroundWorker();
                        backgroundWorkerFolder2.WorkerSupportsCancellation = true;
                        m_listBackgroundWorkers.Add(backgroundWorkerFolder2);
                        backgroundWorkerFolder2.DoWork += new DoWorkEventHandler(backgroundWorkerFolder_DoWork);
                        backgroundWorkerFolder2.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFolder_RunWorkerCompleted);
                        backgroundWorkerFolder2.RunWorkerAsync(new object[] { path, inputformat, IsRecursive() });                        
                        break;

                    case SlideFormat.NDPI:

                        // File-based formats turn fast checking off and set the focus to
                        // NOT_IMPLEMENTED instead of a specific format.
                        m_FormatChecker.FastFormatChecking(false);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.NOT_IMPLEMENTED);
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;
                        var backgroundWorkerFile3 = new BackgroundWorker();
                        backgroundWorkerFile3.WorkerSupportsCancellation = true;
                        backgroundWorkerFile3.DoWork += new DoWorkEventHandler(backgroundWorkerFile_DoWork);
                        backgroundWorkerFile3.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFile_RunWorkerCompleted);
                        m_listBackgroundWorkers.Add(backgroundWorkerFile3);
                        // The third argument is a label passed to the file worker along with the
                        // extension array; here the extensions come from hamamatsu_ext.
                        backgroundWorkerFile3.RunWorkerAsync(new object[] { path, hamamatsu_ext, "hamamatsu", IsRecursive() });                        
                        break;

                    case SlideFormat.SVS:

                        m_FormatChecker.FastFormatChecking(false);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.NOT_IMPLEMENTED);
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;
                        var backgroundWorkerFile4 = new BackgroundWorker();
                        backgroundWorkerFile4.WorkerSupportsCancellation = true;
                        backgroundWorkerFile4.DoWork += new DoWorkEventHandler(backgroundWorkerFile_DoWork);
                        backgroundWorkerFile4.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFile_RunWorkerCompleted);
                        m_listBackgroundWorkers.Add(backgroundWorkerFile4);
                        backgroundWorkerFile4.RunWorkerAsync(new object[] { path, aperio_ext, "aperio", IsRecursive() });

                        break;

                    case SlideFormat.ROCHE:

                        m_FormatChecker.FastFormatChecking(false);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.NOT_IMPLEMENTED);
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;
                        var backgroundWorkerFile5 = new BackgroundWorker();
                        backgroundWorkerFile5.WorkerSupportsCancellation = true;
                        backgroundWorkerFile5.DoWork += new DoWorkEventHandler(backgroundWorkerFile_DoWork);
                        backgroundWorkerFile5.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFile_RunWorkerCompleted);
                        m_listBackgroundWorkers.Add(backgroundWorkerFile5);
                        // ROCHE and TIFF both search with tiff_ext and differ only in the label
                        // passed to the worker.
                        backgroundWorkerFile5.RunWorkerAsync(new object[] { path, tiff_ext, "roche tiff", IsRecursive() });

                        break;

                    case SlideFormat.TIFF:

                        m_FormatChecker.FastFormatChecking(false);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.NOT_IMPLEMENTED);                        
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;
                        var backgroundWorkerFile6 = new BackgroundWorker();
                        backgroundWorkerFile6.WorkerSupportsCancellation = true;
                        backgroundWorkerFile6.DoWork += new DoWorkEventHandler(backgroundWorkerFile_DoWork);
                        backgroundWorkerFile6.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFile_RunWorkerCompleted);
                        m_listBackgroundWorkers.Add(backgroundWorkerFile6);
                        backgroundWorkerFile6.RunWorkerAsync(new object[] { path, tiff_ext, "tiff", IsRecursive() });

                        break;

                    case SlideFormat.JPG:

                        m_FormatChecker.FastFormatChecking(false);
                        m_FormatChecker.FormatCheckFocus(SlideFormat.NOT_IMPLEMENTED);                        
                        spinnerFiles.Visibility = Visibility.Visible;
                        listviewFiles.Visibility = Visibility.Hidden;
                        var backgroundWorkerFile7 = new BackgroundWorker();
                        backgroundWorkerFile7.WorkerSupportsCancellation = true;
                        backgroundWorkerFile7.DoWork += new DoWorkEventHandler(backgroundWorkerFile_DoWork);
                        backgroundWorkerFile7.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFile_RunWorkerCompleted);
                        m_listBackgroundWorkers.Add(backgroundWorkerFile7);
                        // JPG input is matched against image_ext with the label "image".
                        backgroundWorkerFile7.RunWorkerAsync(new object[] { path, image_ext, "image", IsRecursive() });

                        break;                   
                }
            }
            // Runs even when no scan was started, so the select-all state is reset on every call.
            InitSelectAll();
        }
        /// <summary>
        /// Returns the names of the immediate subfolders of inputfolder, meaning the last path
        /// segment of each, for example "C:\data\case1" gives "case1". It returns null when the
        /// folder is missing, access is denied, the path is invalid, or an I/O error occurs, so
        /// callers must check for null.
        /// </summary>
        public System.Collections.Generic.List<string> getFolders(string inputfolder)
        {
            var listfolders = new System.Collections.Generic.List<string>();

            try
            {
                // GetDirectories does not recurse, so only one level is listed.
                foreach (var dir in Directory.GetDirectories(inputfolder))
                {
                    listfolders.Add(System.IO.Path.GetFileName(dir));
                }  
            }
            catch (DirectoryNotFoundException)
            {
                // Each caught exception returns null. The finally block still runs, but it has no
                // effect on the value already being returned.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch(ArgumentException)
            {
                return null;
            }
            catch(IOException)
            {
                return null;
            }
            finally
            {
                // Drops blank names and duplicates on every exit path. Only the normal path
                // returns the filtered list.
                listfolders = listfolders.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            }
            
            return listfolders;
        }
        /// <summary>
        /// Returns the file names in the folder whose extension, in any case, is one of the given,
        /// or null on the caught exceptions. An IOException or an invalid pattern is not caught
        /// here and reaches the caller.
        /// </summary>
        public System.Collections.Generic.List<string> getFiles(string inputfolder, string[] fileformat)
        {
            var listfiles = new System.Collections.Generic.List<string>();

            try 
            {
                // The bare extensions are joined as regex alternatives tested, ignoring case,
                // against the end of the name. For example, "svs" and "tif" become "\.(svs|tif)$".
                var filter = @"\.(" + string.Join("|", fileformat) + ")$";
                // GetFiles returns full paths, so the pattern is tested against the whole path;
                // the $ anchor means only the ending matters. An empty fileformat array gives
                // \.()$, which matches only names ending in a dot.
                foreach (var file in Directory.GetFiles(inputfolder).Where(s => System.Text.RegularExpressions.Regex.IsMatch(s, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray())
                {
                    // Only the file name is kept, not the folder part.
                    listfiles.Add(System.IO.Path.GetFileName(file));
                }                
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch(ArgumentNullException)
            {
                return null;
            }
            finally
            {
                // Blank and duplicate names are removed. As in getFolders, this does not change a
                // null already being returned.
                listfiles = listfiles.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            }

            return listfiles;
        }
        /// <summary>
        /// Clearing any single item's check means the list is no longer fully selected, so the
        /// select-all box is cleared.
        /// </summary>
        private void OnUncheckItem(object sender, RoutedEventArgs e)
        {
            selectAll.IsChecked = false;
        }
        /// <summary>
        /// Sets select-all when every item is selected. It never clears it; OnUncheckItem does
        /// that. An empty list counts as fully selected, because 0 equals 0.
        /// </summary>
        public void onSelectItem(object sender, System.Windows.RoutedEventArgs e)
        {
            if (listviewFiles.SelectedItems.Count == listviewFiles.Items.Count)
            {
                selectAll.IsChecked = true;
            }
        }
        /// <summary>
        /// Keeps the add button enabled only while at least one file is selected, and sets the
        /// select-all box from the counts every time the selection changes, whether it grows or
        /// shrinks.
        /// </summary>
        private void listFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listviewFiles.SelectedItems.Count == 0)
            {
                btnAddSlidesWithDefault.IsEnabled = false;
            }
            else
            {
                btnAddSlidesWithDefault.IsEnabled = true;
            }
            if (listviewFiles.SelectedItems.Count == listviewFiles.Items.Count)
            {
                selectAll.IsChecked = true;
            }
            else
            {
                selectAll.IsChecked = false;
            }            
        }
        private void OnSelectAllChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; an indeterminate (null) state is handled like unchecked and
            // clears the selection.
            if (selectAll.IsChecked.HasValue && selectAll.IsChecked.Value)
            {
                listviewFiles.SelectAll();
            }
            else
            {
                listviewFiles.UnselectAll();
            }
        }
        /// <summary>
        /// Works like OnUncheckItem, but for the queue list listFilesSelected and its checkbox
        /// checkboxAllSelected.
        /// </summary>
        private void OnUncheckSelectedItem(object sender, RoutedEventArgs e)
        {
            checkboxAllSelected.IsChecked = false;
        }
        /// <summary>
        /// Works like onSelectItem for the queue list: it only ever sets checkboxAllSelected, and
        /// an empty list also counts as fully selected.
        /// </summary>
        public void onSelectSelectedItem(object sender, System.Windows.RoutedEventArgs e)
        {
            if (listFilesSelected.SelectedItems.Count == listFilesSelected.Items.Count)
            {
                checkboxAllSelected.IsChecked = true;
            }
        }
        /// <summary>
        /// Selects or clears every queued command to match checkboxAllSelected; a null state clears
        /// the selection.
        /// </summary>
        private void OnSelectAllSelectedChanged(object sender, RoutedEventArgs e)
        {
            if (checkboxAllSelected.IsChecked.HasValue && checkboxAllSelected.IsChecked.Value)
            {
                listFilesSelected.SelectAll();
            }
            else
            {
                listFilesSelected.UnselectAll();
            }
        }        
        /// <summary>
        /// Opens the Switches dialog for adding slides, using local output when chbxLocalOutput is
        /// checked and server output when chbxServerOutput is checked. If neither is checked,
        /// nothing happens. The owner window is dimmed while the modal dialog is open. All
        /// follow-up work, including restoring opacity and updating the main window's controls from
        /// the dialog's choices, runs only when ShowDialog returns false.
        /// </summary>
        private void btnAddSlides_Click(object sender, RoutedEventArgs e)
        {
            FolderData serverFolder = new FolderData();
            Switches switchesDialog;
            string localoutputpath = string.Empty;
            if (chbxLocalOutput.IsChecked == true)
            {
                // The output folder text goes through CorrectPath before it reaches the dialog;
                // the local branch passes a null server folder.
                localoutputpath = CorrectPath(txtOutputFolder.Text);                
                switchesDialog = new Switches(ms_Licence, null, false, SlideFormat.NOT_IMPLEMENTED, null, localoutputpath, GetOutputFormat(), checkboxDeleteInput.IsChecked, checkboxAnonymizeSlide.IsChecked);
                switchesDialog.Owner = this;
                this.Opacity = .5;
                if (switchesDialog.ShowDialog() == false)
                {
                    // After the dialog closes, the start button is turned on only if the queue has
                    // items and no conversion is running. The delete-all button only depends on
                    // the queue having items.
                    if (listFilesSelected.Items.Count > 0)
                    {
                        if (!m_bIsConverting)
                        {
                            btnStartStopConversion.IsEnabled = true;
                        }
                        btnDeleteAll.IsEnabled = true;
                    }
                    this.Opacity = 1;

                    // Maps the dialog's output format to a combobox value. Formats without a case
                    // here, such as JPG, NDPI or NOT_IMPLEMENTED, leave the combobox unchanged.
                    switch (switchesDialog.SelectedOutputFormat)
                    {
                        case SlideFormat.MRXS:
                            comboboxOutputFormat.SelectedValue = "outMrxs";
                            break;
                        case SlideFormat.DICOM:
                            comboboxOutputFormat.SelectedValue = "outDicom";
                            break;
                       case SlideFormat.ROCHE:
                            comboboxOutputFormat.SelectedValue = "outRoche";
                            break;
                        case SlideFormat.SVS:
                            comboboxOutputFormat.SelectedValue = "outAperio";
                            break;
                        case SlideFormat.TIFF:
                            comboboxOutputFormat.SelectedValue = "outTiledTiff";
                            break;
                    }

                    // Any output other than MRXS forces local output and hides the server folder
                    // picker. MRXS shows the picker again but does not change which output box is
                    // checked.
                    if(comboboxOutputFormat.SelectedValue.ToString() != "outMrxs")
                    {                        
                        chbxLocalOutput.IsChecked = true;
                        containerOutputServerFolder.Visibility = Visibility.Hidden;
                        chbxLocalOutput.IsChecked = true;
                    }
                    else
                    {
                        containerOutputServerFolder.Visibility = Visibility.Visible;
                    }
                    // The main window's delete-input checkbox takes whatever the dialog ended
                    // with.
                    checkboxDeleteInput.IsChecked = switchesDialog.getDeleteInputProperty();
                }
            }
            else if (chbxServerOutput.IsChecked == true)
            {
                // The server branch uses the currently selected server output folder and passes a
                // null local path, the opposite of the local branch.
                serverFolder = m_SelectedServerOutputFolder;
                switchesDialog = new Switches(ms_Licence, null, false, SlideFormat.NOT_IMPLEMENTED, serverFolder, null, GetOutputFormat(), checkboxDeleteInput.IsChecked, checkboxAnonymizeSlide.IsChecked);
                switchesDialog.Owner = this;
                this.Opacity = .5;
                if (switchesDialog.ShowDialog() == false)
                {
                    if (listFilesSelected.Items.Count > 0)
                    {
                        if (!m_bIsConverting)
                        {
                            btnStartStopConversion.IsEnabled = true;
                        }
                        btnDeleteAll.IsEnabled = true;
                    }
                    this.Opacity = 1;

                    // Same format-to-combobox mapping and local/server visibility rule as in the
                    // local branch.
                    switch (switchesDialog.SelectedOutputFormat)
                    {
                        case SlideFormat.MRXS:
                            comboboxOutputFormat.SelectedValue = "outMrxs";
                            break;
                        case SlideFormat.DICOM:
                            comboboxOutputFormat.SelectedValue = "outDicom";
                            break;
                        case SlideFormat.ROCHE:
                            comboboxOutputFormat.SelectedValue = "outRoche";
                            break;
                        case SlideFormat.SVS:
                            comboboxOutputFormat.SelectedValue = "outAperio";
                            break;
                        case SlideFormat.TIFF:
                            comboboxOutputFormat.SelectedValue = "outTiledTiff";
                            break;
                    }

                    if (comboboxOutputFormat.SelectedValue.ToString() != "outMrxs")
                    {
                        chbxLocalOutput.IsChecked = true;
                        containerOutputServerFolder.Visibility = Visibility.Hidden;
                        chbxLocalOutput.IsChecked = true;
                    }                    
                    else 
                    {
                        containerOutputServerFolder.Visibility = Visibility.Visible;                                
                    }
                    checkboxDeleteInput.IsChecked = switchesDialog.getDeleteInputProperty();
                }
            }
            
        }
        /// <summary>
        /// Shows the input path and the input and output formats of each selected queued command in
        /// one message box, with a blank line between entries. With nothing selected, the box is
        /// empty.
        /// </summary>
        private void btnSelectedSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string selectedFilesString = string.Empty;
            foreach (Command item in listFilesSelected.SelectedItems)
            {
                selectedFilesString += "InputFile: " + item.InputSlide.path + "\nInputFormat: " + item.InputFormat + "\nOutputFormat: " + item.OutputFormat + "\n\n";
            }
            MessageBox.Show(selectedFilesString, "Information",MessageBoxButton.OK,MessageBoxImage.Asterisk);
        }       
        /// <summary>
        /// Removes the selected commands whose status is one of the six listed; commands in any
        /// other status stay in the queue. Each removed command's queue node is deleted and the
        /// queue document is saved once after all removals. With nothing selected, an error dialog
        /// is shown instead.
        /// </summary>
        private void btnDeleteSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (listFilesSelected.SelectedItems.Count > 0)
            {
                // Commands are collected first and removed afterwards, so SelectedItems is not
                // enumerated while entries are being removed.
                var selectedCommands = new System.Collections.Generic.List<Command>();

                try
                {
                    foreach (Command item in listFilesSelected.SelectedItems)
                    {
                        if (item.Status == ConvertStatus.Queued || item.Status == ConvertStatus.Finished || item.Status == ConvertStatus.Error ||
                            item.Status == ConvertStatus.Stopped || item.Status == ConvertStatus.Warning || item.Status == ConvertStatus.NotConnected)
                        {
                            selectedCommands.Add(item);
                        }
                    }
                    foreach (var command in selectedCommands)
                    {
                        // The node is deleted from the queue document before the command leaves
                        // m_Commands, and both happen before the single save below.
                        command.DeleteQueueNode();
                        m_Commands.Remove(command);
                    }
                    QueueDocument.Instance.Save();

                    checkboxAllSelected.IsChecked = false;
                    // When the queue is empty afterwards, starting, deleting all and select-all
                    // are turned off.
                    if (listFilesSelected.Items.Count == 0)
                    {
                        btnStartStopConversion.IsEnabled = false;
                        btnDeleteAll.IsEnabled = false;
                        checkboxAllSelected.IsEnabled = false;                        
                    }
                    // Called after each delete so the delete-finished button reflects the
                    // remaining commands.
                    InitBtnDeleteFinished();
                                     
                }
                catch (InvalidOperationException) { }
            }
            else if (listFilesSelected.SelectedItems.Count == 0)
            {
                new ConfirmWindow(ConfirmWindow.DialogType.eOk, Converter.Properties.Resources.labelConvertStatusError, Converter.Properties.Resources.labelNoFilesSelected) { Owner = this }.ShowDialog();
            }
        }
        /// <summary>
        /// Edits the queued command whose ID is in the clicked button's CommandParameter. Instead
        /// of changing the command in place, it builds a new Command from the old input data and
        /// the edited settings and puts it at the same index in m_Commands. It only does this when
        /// the dialog returns false and reports a change. int.Parse throws if the parameter is not
        /// a number, and First throws InvalidOperationException when no command has that ID.
        /// </summary>
        private void btnEditSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            var iMyID = int.Parse(((System.Windows.Controls.Button)sender).CommandParameter.ToString());
            var cmdEdit = m_Commands.Where(t => t.ID == iMyID).First();
                                    
            m_bIsEdit = true;
            // The edit dialog gets the command both through the constructor and through isEdit and
            // m_cmdEdit. Later code reads the edited settings back from m_cmdEdit.
            Switches switchesDialog = new Switches(ms_Licence, cmdEdit, false, default(SlideFormat), null, null, default(SlideFormat), null, null);
            switchesDialog.isEdit(true, cmdEdit);
            switchesDialog.Owner = this;
            switchesDialog.m_cmdEdit = cmdEdit;

            if (switchesDialog.ShowDialog() == false && switchesDialog.m_bChanged)
            {
                // Input-side data and the queue node reference come from the old command; output
                // settings are filled in below from the dialog.
                var newCmd = new Command();
                newCmd.ID = cmdEdit.ID;
                newCmd.InputSlide = cmdEdit.InputSlide;
                newCmd.InputFormat = cmdEdit.InputFormat;
                newCmd.InputType = cmdEdit.InputType;
                newCmd.isFolderAdd = cmdEdit.isFolderAdd;
                newCmd.QueueNode = cmdEdit.QueueNode;

                string annotationname = String.Empty;
                if (newCmd.InputSlide.annotationdata != null)
                {
                    annotationname = newCmd.InputSlide.annotationdata.annotationname;
                    // Characters that are not valid in file names or paths are escaped and placed
                    // in one character class, so each one becomes "_". For example, the annotation
                    // "lung/left" becomes "lung_left".
                    string invalidChars = System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()) +
                                                                                      new string(System.IO.Path.GetInvalidPathChars()));
                    string invalidReStr = string.Format(@"[{0}]", invalidChars);
                    annotationname = System.Text.RegularExpressions.Regex.Replace(annotationname, invalidReStr, "_");
                    if (annotationname != String.Empty)
                    {
                        // OutputFile is extended here, but the local and server branches below set
                        // it again.
                        newCmd.OutputFile = newCmd.OutputFile + " - " + annotationname;
                    }
                }

                if (switchesDialog.m_cmdEdit.OutputType == FileType.FT_LOCAL)
                {
                    // Server input paths use "/" and local ones use "\". When the delimiter is
                    // missing, LastIndexOf returns -1 and the whole path is kept as the name. For
                    // example, "C:\slides\a.svs" gives "a.svs".
                    var delimiter = switchesDialog.m_cmdEdit.InputType == FileType.FT_SERVER ? "/" : "\\";
                    string outputFolder = switchesDialog.m_cmdEdit.OutputFolder;
                    string inputName = cmdEdit.InputSlide.path.Substring(cmdEdit.InputSlide.path.LastIndexOf(delimiter) + 1);

                    string invalidChars = System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()) +
                                                                                    new string(System.IO.Path.GetInvalidPathChars()));
                    string invalidReStr = string.Format(@"[{0}]", invalidChars);
                    inputName = System.Text.RegularExpressions.Regex.Replace(inputName, invalidReStr, "_");

                    // outputPath still ends with the input's extension; only the MRXS-output
                    // branch strips it.
                    string outputPath = System.IO.Path.Combine(outputFolder, inputName);

                    newCmd.OutputFolder = outputFolder;

                    //handle mrxs differently in case output has more than one slide
                    if (newCmd.InputFormat != SlideFormat.MRXS && switchesDialog.m_cmdEdit.OutputFormat == SlideFormat.MRXS)
                    {
                        // The annotation goes before the input's extension, which is stripped below.
                        if (newCmd.InputSlide.annotationdata != null)
                        {
                            inputName = System.IO.Path.GetFileNameWithoutExtension(inputName) + " - " + annotationname + System.IO.Path.GetExtension(inputName);
                        }
                        newCmd.OutputFile = System.IO.Path.Combine(outputFolder, System.IO.Path.GetFileNameWithoutExtension(inputName));
                    }
                    else
                    {
                        if (newCmd.InputSlide.annotationdata != null)
                        {
                            // With an annotation, the output is the folder, the full input name, "
                            // - ", the annotation and then GetOutputExtension's extension. For
                            // example, a.svs and ann give D:\out\a.svs - ann followed by that
                            // extension.
                            newCmd.OutputFile = outputPath + " - " + annotationname + GetOutputExtension(switchesDialog.m_cmdEdit.OutputFormat);
                        }
                        else
                        {
                            if (newCmd.isFolderAdd)
                            {
                                // A folder add gets no extension here; "[...]" is added to the
                                // name further down.
                                newCmd.OutputFile = outputPath;
                            }
                            else
                            {
                                newCmd.OutputFile = outputPath + GetOutputExtension(switchesDialog.m_cmdEdit.OutputFormat);
                            }
                        
                        }                            
                    }

                    // Only Queued and NotConnected carry over to a locally targeted command.
                    // Any other status is left at the new command's default.
                    if (cmdEdit.Status == ConvertStatus.Queued || cmdEdit.Status == ConvertStatus.NotConnected)
                    {
                        newCmd.Status = cmdEdit.Status;
                        newCmd.ProgressText = App.returnStatusText(cmdEdit.Status);
                    }
                }

                // For server output, server folder and path come from the dialog. Status and
                // progress text are always copied from the old command, unlike the local case.
                if (switchesDialog.m_cmdEdit.OutputType == FileType.FT_SERVER)
                {
                    newCmd.OutputServerFolder = switchesDialog.m_cmdEdit.OutputServerFolder;
                    newCmd.OutputServerPath = switchesDialog.m_cmdEdit.OutputServerPath;

                    // For MRXS add file name to path.
                    // For other formats targetpath is the complete file path.
                    if (switchesDialog.m_cmdEdit.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                    {
                        newCmd.OutputFile = switchesDialog.m_cmdEdit.OutputServerPath + "/" + System.IO.Path.GetFileNameWithoutExtension(cmdEdit.InputSlide.name);

                        //Check to see if we have an annotation name and put it on the end of the file name
                        if (newCmd.InputSlide.annotationdata != null)
                        {
                            if (annotationname != String.Empty)
                            {
                                newCmd.OutputFile = newCmd.OutputFile + " - " + annotationname ;
                            }
                        }

                    }
                    else
                    {
                        // Server folders other than SFT_CCFOLDER get the folder's serverpath
                        // followed by a bracketed resource label instead of a slide name.
                        newCmd.OutputFile = switchesDialog.m_cmdEdit.OutputServerFolder.serverpath + " [" + Converter.Properties.Resources.labelPropertyBarcodeAutoPlacement + "]";
                    }

                    newCmd.OutputFolder = switchesDialog.m_cmdEdit.OutputServerPath;
                    newCmd.OutputServerFolderType = switchesDialog.m_cmdEdit.OutputServerFolderType;
                    newCmd.OutputBarcodeSource = switchesDialog.m_cmdEdit.OutputBarcodeSource;
                    newCmd.Status = cmdEdit.Status;
                    newCmd.ProgressText = cmdEdit.ProgressText;
                }

                newCmd.OutputType = switchesDialog.m_cmdEdit.OutputType;
                newCmd.OutputFormat = switchesDialog.m_cmdEdit.OutputFormat;
                newCmd.OutputConnection = switchesDialog.m_cmdEdit.OutputConnection;
                // Progress is carried over, but finishedsuccess is reset so the edited command is
                // not counted as successfully finished.
                newCmd.Progress = cmdEdit.Progress;
                newCmd.finishedsuccess = false;
                // Every conversion switch is copied from the edited command in the dialog, so any
                // new switch property also has to be added to this list or it will be lost when a
                // command is edited.
                newCmd.swTiffCompressionChange = switchesDialog.m_cmdEdit.swTiffCompressionChange;
                newCmd.swTiffCompressionRate = switchesDialog.m_cmdEdit.swTiffCompressionRate;
                newCmd.swTiffCompressionType = switchesDialog.m_cmdEdit.swTiffCompressionType;
                newCmd.swTiledTiffCompressionType = switchesDialog.m_cmdEdit.swTiledTiffCompressionType;
                newCmd.swTiledTiffCompressionRate = switchesDialog.m_cmdEdit.swTiledTiffCompressionRate;
                newCmd.swTiledTiffColor = switchesDialog.m_cmdEdit.swTiledTiffColor;
                newCmd.swTiledTiffFileGeneration = switchesDialog.m_cmdEdit.swTiledTiffFileGeneration;
                newCmd.swTiffType = switchesDialog.m_cmdEdit.swTiffType;
                newCmd.swTiffZeroBasedIndex = switchesDialog.m_cmdEdit.swTiffZeroBasedIndex;
                newCmd.swHamaBrightness = switchesDialog.m_cmdEdit.swHamaBrightness;
                newCmd.swHamaContrast = switchesDialog.m_cmdEdit.swHamaContrast;
                newCmd.swHamaGamma = switchesDialog.m_cmdEdit.swHamaGamma;
                newCmd.swOutputTileSize = switchesDialog.m_cmdEdit.swOutputTileSize;
                newCmd.swRotate = switchesDialog.m_cmdEdit.swRotate;
                newCmd.swTransferOnly = switchesDialog.m_cmdEdit.swTransferOnly;
                newCmd.swDeleteInput = switchesDialog.m_cmdEdit.swDeleteInput;
                newCmd.swDicomMaxFrame = switchesDialog.m_cmdEdit.swDicomMaxFrame;
                newCmd.swDicomBasicOffset = switchesDialog.m_cmdEdit.swDicomBasicOffset;
                newCmd.swDicomDepthAcc = switchesDialog.m_cmdEdit.swDicomDepthAcc;
                newCmd.swDicomOpticalPath = switchesDialog.m_cmdEdit.swDicomOpticalPath;
                newCmd.swDicomOpticalRef = switchesDialog.m_cmdEdit.swDicomOpticalRef;
                newCmd.swDicomPixelAcc = switchesDialog.m_cmdEdit.swDicomPixelAcc;
                newCmd.swDicomPlanePos = switchesDialog.m_cmdEdit.swDicomPlanePos;
                newCmd.swDicomTilePool = switchesDialog.m_cmdEdit.swDicomTilePool;
                newCmd.swDicomUtcBias = switchesDialog.m_cmdEdit.swDicomUtcBias;
                newCmd.swDicomXYAcc = switchesDialog.m_cmdEdit.swDicomXYAcc;
                newCmd.swXResolution = switchesDialog.m_cmdEdit.swXResolution;
                newCmd.swYResolution = switchesDialog.m_cmdEdit.swYResolution;
                newCmd.swArchiveAnnotations = switchesDialog.m_cmdEdit.swArchiveAnnotations;
                newCmd.swExportAnnotationMetadata = switchesDialog.m_cmdEdit.swExportAnnotationMetadata;
                newCmd.swBarcodeParseRegex = switchesDialog.m_cmdEdit.swBarcodeParseRegex;
                newCmd.swZoomlevelResolution = switchesDialog.m_cmdEdit.swZoomlevelResolution;
                newCmd.swCopyOrganStaining = switchesDialog.m_cmdEdit.swCopyOrganStaining;
                newCmd.swAlwaysJpegInMrxsOutput = switchesDialog.m_cmdEdit.swAlwaysJpegInMrxsOutput;
                newCmd.swJpegInMrxsCompressionRate = switchesDialog.m_cmdEdit.swJpegInMrxsCompressionRate;
                newCmd.swAnonymizeSlide = switchesDialog.m_cmdEdit.swAnonymizeSlide;
                newCmd.isFolderAdd = switchesDialog.m_cmdEdit.isFolderAdd;
                if (newCmd.isFolderAdd)
                {
                    // The "[...]" suffix is added after every branch above, so folder adds always
                    // carry it, on both local and server output.
                    newCmd.OutputFile = newCmd.OutputFile + "[...]";
                    newCmd.InputServerFolder = switchesDialog.m_cmdEdit.InputServerFolder;
                }

                // The document is only saved when BuildQueueNode returns true. Unlike
                // AddExternalCommand, this code does not add the node to the queue element.
                if (newCmd.BuildQueueNode())
                {
                    QueueDocument.Instance.Save();
                }

                // Removing and inserting at the old index keeps the command's place in the queue.
                int idx = m_Commands.IndexOf(cmdEdit);
                m_Commands.Remove(cmdEdit);
                m_Commands.Insert(idx, newCmd);
                RefreshSwitchDelete(newCmd);

                // When the edited command is first in the list, the default view of m_Commands is
                // also refreshed explicitly.
                if (idx == 0)
                {
                    System.Windows.Data.CollectionViewSource.GetDefaultView(m_Commands).Refresh();
                }
            }
        }
        /// <summary>
        /// Adds a command created outside this window. Null or unlicensed commands are silently
        /// ignored. Its queue node is added under the document's "queue" element and saved only
        /// when BuildQueueNode succeeds. The command joins m_Commands and OrderNumber goes up by
        /// one in either case.
        /// </summary>
        public void AddExternalCommand(Command command)
        {
            if (command == null || !IsLicenced(command))
                return;

            if (command.BuildQueueNode())
            {
                QueueDocument.Instance.Document.Element("queue").Add(command.QueueNode);
                QueueDocument.Instance.Save();
            }
            m_Commands.Add(command);

            OrderNumber++;

            // Button states are based on the queue list's item count after the add; the start
            // button stays off while a conversion is running.
            if (listFilesSelected.Items.Count == 0)
            {
                checkboxAllSelected.IsEnabled = false;
            }
            else
            {
                if (!m_bIsConverting)
                {
                    btnStartStopConversion.IsEnabled = true;
                }
                btnDeleteAll.IsEnabled = true;
                checkboxAllSelected.IsEnabled = true;
            }            
            
        }
        /// <summary>
        /// Reloads whichever tree is showing. When btnSource is unchecked, the local drive tree is
        /// rebuilt and the last saved folder is selected again. When it is checked, the server tree
        /// is refreshed. A null IsChecked matches neither branch, so nothing happens.
        /// </summary>
        private void RefreshTree()
        {
            if (btnSource.IsChecked == false)
            {
                treeviewInputFolder.Items.Clear();
                ClearListFiles();
                InitSelectAll();                
                m_TreeClass.initDrives(treeviewInputFolder);
                selectFolder(Converter.Properties.Settings.Default.LastFolder);
            }
            // The loader check prevents a second server refresh from starting while one is still
            // showing its loader.
            if (btnSource.IsChecked == true && loader.Visibility != Visibility.Visible)
            {                
                loader.Visibility = Visibility.Visible;
                treeviewServerFolder.IsEnabled = false;
                treeviewServerFolder.Opacity = 0.2;
                menuToolbar.IsEnabled = false;
                borderList.IsEnabled = false;
                borderList.Opacity = 0.2;
                // Saves the current server folder so SelectServerFolderPath can select it again
                // once the refresh finishes.
                selectedserverfolderbeforerefresh = selectedserverfolder;                
                ClearListFiles();
                InitSelectAll();
                // Manual expansion is turned off during the refresh; the worker completion handler
                // turns it back on.
                m_bIsManualExpand = false;
                m_ServerTree.refreshserver();
                // A cancelled login builds no tree, so no restore enables the controls again.
                if (!m_ServerTree.IsLoggedIn)
                {
                    EnableServerBrowsing();
                }
            }            
        }
        /// <summary>
        /// Selects the folder that was chosen before the refresh again, using root, on a background
        /// worker. Browsing controls are turned off until the completion handler runs.
        /// m_bIsManualExpand is cleared just before the check, so the branch always runs.
        /// </summary>
        public void SelectServerFolderPath(FolderData root)
        {
            m_bIsManualExpand = false;
            if (!m_bIsManualExpand)
            {
                var selectedFolder = selectedserverfolderbeforerefresh;
                loader.Visibility = Visibility.Visible;
                treeviewServerFolder.IsEnabled = false;
                treeviewServerFolder.Opacity = 0.2;
                menuToolbar.IsEnabled = false;
                borderList.IsEnabled = false;
                borderList.Opacity = 0.2;
                var bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_selectServerFolder_DoWork);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_selectServerFolder_RunWorkerCompleted);
                var parameters = new object[] { selectedFolder, root };
                bw.RunWorkerAsync(parameters);
            }
        }
        /// <summary>
        /// Restores manual expansion. Delete-input is disabled unless the folder grants write
        /// permission. A failed restore selects nothing and enables browsing again. If the session
        /// is no longer logged in, the tree is cleared and the server switch flow starts.
        /// </summary>
        private void bw_selectServerFolder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_bIsManualExpand = true;
            // Result is read only when Error is null, because RunWorkerCompletedEventArgs.Result
            // throws when the worker failed. A result that is not a FolderData also counts as no
            // folder.
            var selectFolder = e.Error == null ? e.Result as FolderData : null;
            InitSelectAll();

            if (m_ServerTree.IsLoggedIn)
            {
                if (selectFolder != null)
                {
                    
                    selectedserverfolder = selectFolder;

                    // Folders with no write permission force delete-input off and lock the
                    // checkbox, because the input cannot be deleted there.
                    if (selectFolder.write == BrowserPermission.PERMISSION_NONE)
                    {
                        checkboxDeleteInput.IsChecked = false;
                        checkboxDeleteInput.IsEnabled = false;
                    }
                    else
                    {
                        checkboxDeleteInput.IsEnabled = true;
                    }
                    
                    selectFolder.IsSelected = true;                    
                    // The restored folder is marked selected in the tree and then passed to
                    // selectedFolder, which continues the selection.
                    selectedFolder(selectFolder);                    
                }
                else
                {
                    EnableServerBrowsing();
                }
            }
            else
            {
                // Enabled before the new login, since a cancelled one builds no tree to restore.
                EnableServerBrowsing();
                treeviewServerFolder.Items.Clear();
                ClearListFiles();
                InitSelectAll();
                // The tree and file list are cleared before switchserver runs, so nothing from the
                // old session remains visible.
                m_ServerTree.switchserver();
            }            
        }
    }
}
