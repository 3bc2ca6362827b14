using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace Converter
{
    /// <summary>
    /// SelectFolderWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SelectFolderWindow : Window
    {
        public string createfoldername;
        /// <summary>
        /// Shared tree helper. Its initDrives lists only ready drives.
        /// </summary>
        public TreeClass tc = new TreeClass();


        public SelectFolderWindow()
        {
            InitializeComponent();
            tc.initDrives(treeFolderSelect);
        }

        /// <summary>
        /// The argument must be a TextBox. Its text is the path to pre-select, and the drives are
        /// already listed by the constructor.
        /// </summary>
        public void getParent(object parent)
        {
            TextBox target = parent as TextBox;
            tc.selectFolder(target.Text, treeFolderSelect);
        }

        /// <summary>
        /// Also serves nodes made by TreeClass.CreateTreeItem, which use the same Header, Tag and
        /// "Loading..." placeholder. Children load once, on the first expansion.
        /// </summary>
        public void TreeViewItem_Expanded(Object sender, RoutedEventArgs e)
        {
            // Get Reference to the control that was expanded
            TreeViewItem itemSource = e.Source as TreeViewItem;

            // Find 'dummy node'
            if ((itemSource.Items.Count == 1) && (itemSource.Items[0] is string))
            {
                // Clear dummy data (just a sting item)
                // Note that we can never use dummy node again, 
                // so it is better to delete it then to hide it
                itemSource.Items.Clear();
                
                // Get the data object that the TreeViewItem 
                // is bound to. In this case its a DriveInfo object;
                // But it can any other object type.
                DirectoryInfo expandedDir = null;

                // 'Business object' could be DriveInfo - a drive in the system...
                if (itemSource.Tag is DriveInfo)
                {
                    //... in this case we use the drives root as the expanded directory info
                    expandedDir = (itemSource.Tag as DriveInfo).RootDirectory;
                }

                // Or 'business object' could be just a directory
                // Also this could be a substitute for DirectoryInfo (and DriveInfo) class
                // So TreeViewItem could specify entire path, without setting Tag object
                // But we don't do it here.
                if (itemSource.Tag is DirectoryInfo)
                {
                    // Get the expanded directory info
                    expandedDir = itemSource.Tag as DirectoryInfo;
                }

                // In both cases collect all child directories, and put them in the
                // TreeViewItems, similar to dummy node storage.
                try
                {
                    foreach (DirectoryInfo subDir in expandedDir.GetDirectories())
                    {
                        // Besides slide data folders, this hides any folder whose path contains
                        // "$recycle.bin" in any letter case.
                        if (!File.Exists(Path.Combine(subDir.FullName, "Slidedat.ini")) && !subDir.FullName.ToLower().Contains("$recycle.bin"))
                            itemSource.Items.Add(CreateTreeItem(subDir));
                    }
                }
                catch { }
            }
        }

        private TreeViewItem CreateTreeItem(object o)
        {
            TreeViewItem item = new TreeViewItem();

            // This is text of the TreeViewItem
            item.Header = o.ToString();
            // Store reference to our business object (it can be just path).
            item.Tag = o;
            // Put dummy node in, to get 'expander' handle, we will remove the node
            // as soon as we expand this node(DirInfo) for the first time
            item.Items.Add("Loading...");
            return item;
        }

        /// <summary>
        /// Stays null until the first selection, which is why New Folder starts disabled.
        /// </summary>
        public string SelectedItemFullPath { get; set; }

        /// <summary>
        /// Set only on OK. Null after closing through X tells the caller nothing was picked.
        /// </summary>
        public string selection { get; set; }
        public string selectedfolder { get { return selection; } set { ; } }

        private void treeTest_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = (TreeViewItem)((TreeView)sender).SelectedItem;

            if (item == null)
                return;

            // New Folder needs a selected parent path to pass to FolderName.
            btnAddFolder.IsEnabled = true;

            SelectedItemFullPath = "";
            string header = "";
            string pathsep = "";

            // For C:\ > Data > Out this yields "Out", then "Data\Out", then "C:\Data\Out". A
            // header already containing a backslash gets no separator.
            while (true)
            {
                header = item.Header.ToString();
                if (header.Contains("\\"))
                    pathsep = "";
                SelectedItemFullPath = header + pathsep + SelectedItemFullPath;
                if (item.Parent.GetType().Equals(typeof(TreeView)))
                    break;
                else
                {
                    item = (TreeViewItem)item.Parent;
                    pathsep = @"\";
                }
            }
        }
        
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            selection = SelectedItemFullPath;
            this.Close();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            treeFolderSelect.Items.Clear();
            tc.initDrives(treeFolderSelect);
            // selectFolder ignores a null path, so Refresh also works before any selection.
            tc.selectFolder(SelectedItemFullPath, treeFolderSelect);
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        /// <summary>
        /// The top strip is the drag handle. DragMove needs the left button held down.
        /// </summary>
        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                //Need to ensure that drag is possible on maximized borderless window
                if (this.ResizeMode != System.Windows.ResizeMode.NoResize)
                {
                    this.ResizeMode = System.Windows.ResizeMode.NoResize;
                    UpdateLayout();
                }
                this.DragMove();
            }
        }

        private void StackPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //If still in NoResize mode, switch back to CanResize on Left MouseUp
            if (this.ResizeMode == System.Windows.ResizeMode.NoResize)
            {
                // Restores the CanMinimize mode set in XAML.
                this.ResizeMode = System.Windows.ResizeMode.CanMinimize;
                UpdateLayout();
            }
        }

        private void btnAddNewFolder_Click(object sender, RoutedEventArgs e)
        {
            InputWindow inputWindow = new InputWindow();
            inputWindow.Owner = this;
            bool? result = inputWindow.ShowDialog();

            if (result == false && createfoldername != null)
            {
                try
                {
                    
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(SelectedItemFullPath, createfoldername));
                    this.treeFolderSelect.Items.Clear();
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        // Only ready drives, as initDrives lists them.
                        if (drive.IsReady)
                            treeFolderSelect.Items.Add(CreateTreeItem(drive));
                    }
                    if (SelectedItemFullPath != null)
                    {
                        tc.selectFolder(System.IO.Path.Combine(SelectedItemFullPath, createfoldername), treeFolderSelect);
                    }
                }
                catch (Exception ex)
                {
                    new ConfirmWindow(ConfirmWindow.DialogType.eOk, Converter.Properties.Resources.labelConvertStatusError, Converter.Properties.Resources.labelErrorCreationFailed) { Owner = this }.ShowDialog();
                }
            }
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            FolderName folderName = new FolderName(SelectedItemFullPath);
            folderName.Owner = this;
            bool? result = folderName.ShowDialog();

            // ShowDialog returns false when the dialog closes without DialogResult set to true.
            // Success is therefore read from created, not from the result.
            if (result == false && folderName.created == true)
            {
                try
                {
                    treeFolderSelect.Items.Clear();
                    tc.initDrives(treeFolderSelect);
                    // The deepest matched node becomes the selection that is scrolled into view.
                    // Any exception here leaves the rebuilt tree as it is.
                    tc.selectFolder(folderName.path, treeFolderSelect);
                    ((TreeViewItem)treeFolderSelect.SelectedItem).BringIntoView();
                    
                }
                catch
                {
                }
            }
        }
    }
}
