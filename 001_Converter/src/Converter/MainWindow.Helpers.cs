using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ConverterService;
using Converter.Properties;

namespace Converter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The licensed conversions; read once for the main window, its dialogs and the About box.
        /// </summary>
        public static Licence ms_Licence = new Licence();

        /// <summary>
        /// False while the server tree restores the last selected folder; user expansions and
        /// selections are only acted on when it is true.
        /// </summary>
        public static bool m_bIsManualExpand;

        /// <summary>
        /// Cancels every running folder or file search; their completion handlers drop the
        /// results and remove them from m_listBackgroundWorkers.
        /// </summary>
        public void CancelRecursiveSearch()
        {
            foreach (BackgroundWorker worker in m_listBackgroundWorkers)
            {
                worker.CancelAsync();
            }
        }

        public void ClearListFiles()
        {
            listviewFiles.Items.Clear();
        }

        /// <summary>
        /// "Select all" is enabled for a non-empty list and checked when every slide is selected.
        /// </summary>
        public void InitSelectAll()
        {
            selectAll.IsEnabled = listviewFiles.Items.Count > 0;
            selectAll.IsChecked = listviewFiles.Items.Count > 0 && listviewFiles.SelectedItems.Count == listviewFiles.Items.Count;
        }

        /// <summary>
        /// Shows the server folder tree and builds it on first use; an empty tree (not logged in
        /// yet, or a cancelled login) asks for the server login again.
        /// </summary>
        public void InitServerSource()
        {
            treeviewInputFolder.Visibility = Visibility.Collapsed;
            treeviewServerFolder.Visibility = Visibility.Visible;

            if (m_ServerTree == null)
            {
                m_ServerTree = new ServerTreeClass(m_connectionSelectedInput, this, treeviewServerFolder, loader);
            }

            if (treeviewServerFolder.Items.Count == 0)
            {
                m_ServerTree.initContent();
            }
        }

        public bool IsRecursive()
        {
            return chbxInputFolderRecursive.IsChecked == true;
        }

        /// <summary>
        /// Only the single-file outputs get an extension; MRXS, DICOM and tiled TIFF are written
        /// as folders named after the slide.
        /// </summary>
        public string GetOutputExtension(SlideFormat outputformat)
        {
            switch (outputformat)
            {
                case SlideFormat.SVS: return ".svs";
                case SlideFormat.ROCHE: return ".tiff";
            }

            return string.Empty;
        }

        public void logCommand(Command c)
        {
            ConversionLog.Instance.AddConversionLog(c);
            ConversionLog.Instance.Save();
        }

        /// <summary>
        /// Deletes a converted local input slide: a folder for MRXS and DICOM, a file otherwise.
        /// </summary>
        public void DeleteInput(Command c)
        {
            DeletePath(c.InputSlide.path);
        }

        /// <summary>
        /// Removes the partial output of a failed or stopped local conversion.
        /// </summary>
        public void DeleteOutput(Command c)
        {
            try
            {
                DeletePath(c.OutputFile);
            }
            catch
            {
            }
        }

        private void DeletePath(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The delete button removes the selected commands that are not being converted, so it is
        /// enabled while the queue holds such a command.
        /// </summary>
        public void InitDeleteButton()
        {
            btnDeleteAll.IsEnabled = m_Commands.Any(x => x.Status != ConvertStatus.InProgress && x.Status != ConvertStatus.Stopping);
        }

        /// <summary>
        /// Finished commands can always be deleted; an empty queue has nothing to delete or select.
        /// </summary>
        public void InitBtnDeleteFinished()
        {
            if (m_Commands.Any(x => x.Status == ConvertStatus.Finished))
            {
                btnDeleteAll.IsEnabled = true;
            }

            checkboxAllSelected.IsEnabled = m_Commands.Count > 0;
        }

        /// <summary>
        /// Lists the slides of a server folder (of all its subfolders when recursive) and loads
        /// its subfolders on first use; the tree is enabled again when done.
        /// </summary>
        public void selectedFolder(FolderData folder)
        {
            bool recursive = IsRecursive();

            EnableServerBrowsing(false);

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                if (!folder.folderloaded)
                {
                    folder.Items = m_ServerTree.Subfolders(folder, folder.id);
                    folder.folderloaded = true;
                }
                e.Result = recursive ? m_ServerTree.getFolderContentRecursive(folder) : m_ServerTree.getFolderContent(folder);
            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                folder.Slides = e.Result as ObservableCollection<SlideData>;
                folder.slidesloaded = true;

                ClearListFiles();
                if (folder.Slides != null)
                {
                    foreach (SlideData slide in folder.Slides)
                    {
                        listviewFiles.Items.Add(slide);
                    }
                }
                InitSelectAll();

                EnableServerBrowsing();
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Hides the loader and enables the server tree, the toolbar and the file list, or shows
        /// the loader and disables and dims them while the server is read.
        /// </summary>
        private void EnableServerBrowsing(bool enable = true)
        {
            loader.Visibility = enable ? Visibility.Hidden : Visibility.Visible;
            treeviewServerFolder.IsEnabled = enable;
            treeviewServerFolder.Opacity = enable ? 1 : 0.2;
            menuToolbar.IsEnabled = enable;
            borderList.IsEnabled = enable;
            borderList.Opacity = enable ? 1 : 0.2;
        }

        private void treeviewServerFolder_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            FolderData folder = treeviewServerFolder.SelectedItem as FolderData;

            // During a restore the restore's completion selects the folder itself.
            if (folder != null && m_bIsManualExpand && loader.Visibility != Visibility.Visible)
            {
                selectedserverfolder = folder;
                selectedFolder(folder);
            }
        }

        /// <summary>
        /// Closing during a conversion stops the queue first; the queue walk closes the window once
        /// the current slide has stopped.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (m_bIsConverting)
            {
                e.Cancel = true;
                m_bIsClose = true;
                StopAllConversions();
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshTree();
        }

        /// <summary>
        /// Picks the server output folder; ServerFolderWindow hands it back through SetCCPath.
        /// </summary>
        private void btnSelectOutputServerFolder_Click(object sender, RoutedEventArgs e)
        {
            ServerFolderWindow servfolderwin = new ServerFolderWindow(false, m_connectionSelectedOutput, m_SelectedServerOutputFolder);
            servfolderwin.Owner = this;
            servfolderwin.actwindow = this;
            servfolderwin.isMain = true;
            servfolderwin.ShowDialog();
        }

        /// <summary>
        /// Opens the application settings: logging, automatic start, removal of finished items,
        /// the program called after converting and the per-format defaults of external calls.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(ms_Licence) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Logs in to another server for the server input, as ServerFolderWindow's switch button
        /// does.
        /// </summary>
        private void btnSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (m_ServerTree != null && loader.Visibility != Visibility.Visible)
            {
                ClearListFiles();
                InitSelectAll();
                m_ServerTree.switchserver();
            }
        }

        /// <summary>
        /// Rebuilds the path from the root down to the remembered folder, loading each level fresh
        /// (as ServerFolderWindow does); the result is the deepest folder reached, the root when
        /// nothing is remembered.
        /// </summary>
        void bw_selectServerFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            FolderData refObj = (e.Argument as object[])[0] as FolderData;
            FolderData root = (e.Argument as object[])[1] as FolderData;

            List<FolderData> folders = new List<FolderData>();
            while ((refObj != null) && (refObj.id != null) && (refObj.id != "ROOTFOLDERGUID"))
            {
                folders.Add(refObj);
                refObj = refObj.parent;
            }
            folders.Reverse();

            FolderData deepestFolder = root;
            deepestFolder.Items = m_ServerTree.Subfolders(root, root.id);
            deepestFolder.folderloaded = true;
            foreach (var f in folders)
            {
                FolderData fs = deepestFolder.Items.FirstOrDefault(x => x.id == f.id);
                if (fs != null)
                {
                    fs.IsExpanded = true;
                    fs.Items = m_ServerTree.Subfolders(fs, fs.id);
                    fs.folderloaded = true;
                    deepestFolder = fs;
                }
            }
            e.Result = deepestFolder;
        }

        private void comboboxInputFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }

            SlideFormat inputformat = GetInputFormat((e.AddedItems[0] as ComboBoxItem).Name);

            // The licence resets the output choices for the new input, selecting MRXS; the
            // preferred output is then selected again where it is offered.
            SlideFormat preferredOutput = (SlideFormat)Settings.Default.PreferredOutputFormat;
            ms_Licence.setOutMrxs(outMrxs, inputformat);
            ms_Licence.setOutAperioTiff(outAperio, inputformat);
            ms_Licence.setOutDicom(outDicom, inputformat);
            ms_Licence.setOutRocheTiff(outRoche, inputformat);
            ms_Licence.setOutTiledTiff(outTiledTiff, inputformat);
            SetOutputFormat(preferredOutput);

            Settings.Default.PreferredInputFormat = (int)inputformat;
            Settings.Default.Save();

            HandleAnonymizeSlideCheckboxVisibilityState();

            // Only the local input is filtered again; server and viewer input are MRXS only.
            if (btnSource.IsChecked == false && SelectedItemFullPath != null)
            {
                ClearListFiles();
                CancelRecursiveSearch();
                FilterInput(inputformat, SelectedItemFullPath);
            }
        }

        private void comboboxOutputFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }

            Settings.Default.PreferredOutputFormat = (int)GetOutputFormat((e.AddedItems[0] as ComboBoxItem).Name);
            Settings.Default.Save();

            HandleAnonymizeSlideCheckboxVisibilityState();

            // As after the options dialog, every output format except MRXS forces local output and
            // hides the server folder picker; MRXS shows it.
            if ((e.AddedItems[0] as ComboBoxItem).Name != "outMrxs")
            {
                chbxLocalOutput.IsChecked = true;
                containerOutputServerFolder.Visibility = Visibility.Hidden;
            }
            else
            {
                containerOutputServerFolder.Visibility = Visibility.Visible;
            }
        }
    }
}
