using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace Converter
{
    /// <summary>
    /// SelectFolderSaveWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SelectFolderSaveWindow : Window
    {
        /// <summary>
        /// Every drive is listed, including ones that are not ready. Expanding such a drive throws
        /// inside GetDirectories, and the catch leaves it with no children.
        /// </summary>
        public SelectFolderSaveWindow()
        {
            InitializeComponent();
            foreach (var drive in DriveInfo.GetDrives())
            {
                treeFolderSelect.Items.Add(CreateTreeItem(drive));
                
            }
        }

        /// <summary>
        /// Children load once, on the first expansion. The placeholder is removed before the
        /// listing, so a failed or empty listing is not retried until the tree is rebuilt.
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
                        // Folders holding Slidedat.ini are slide data folders and stay hidden.
                        if (!File.Exists(Path.Combine(subDir.FullName, "Slidedat.ini")))
                            itemSource.Items.Add(CreateTreeItem(subDir));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Header must be a single path segment, with drive roots ending in a backslash. The path
        /// builder and selectFolder work on Header text alone.
        /// </summary>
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

        public string SelectedItemFullPath { get; set; }

        /// <summary>
        /// Stays null when the window closes through Cancel or X, which tells the caller nothing
        /// was picked.
        /// </summary>
        public string selection { get; set; }
        /// <summary>
        /// Read-only mirror of selection; assigned values are discarded.
        /// </summary>
        public string selectedfolder { get { return selection; } set { ; } }

        /// <summary>
        /// Builds the full path by walking up the parents to the TreeView. For C:\ &gt; Data &gt;
        /// Out it gives "Out", then "Data\Out". The drive header already contains a backslash, so
        /// no separator is added: "C:\Data\Out".
        /// </summary>
        private void treeTest_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = (TreeViewItem)((TreeView)sender).SelectedItem;

            // Null when the tree is cleared. The previous path is kept so Refresh can restore it.
            if (item == null)
                return;

            SelectedItemFullPath = "";
            string header = "";
            string pathsep = "";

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

        /// <summary>
        /// "C:\Data\Out" splits into "C:\", "Data", "Out" once the drive's backslash is put back.
        /// Expanding each match fills its children so the next segment can be found. Matching is
        /// case-sensitive. An unmatched segment keeps the search at the same level, and the deepest
        /// match ends up selected.
        /// </summary>
        public void selectFolder(string path)
        {
            ItemCollection items = treeFolderSelect.Items;
            string[] paths = path.Split(Path.DirectorySeparatorChar);
            paths[0] = paths[0] + "\\";
            foreach (string p in paths)
            {
                foreach (TreeViewItem i in items)
                {
                    if (i.Header.ToString() == p)
                    {
                        i.IsSelected = true;
                        i.IsExpanded = true;
                        items = i.Items;
                    }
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
            // Rebuilding drops all expansion. selectFolder re-expands the previous selection.
            treeFolderSelect.Items.Clear();
            foreach (var drive in DriveInfo.GetDrives())
            {
                treeFolderSelect.Items.Add(CreateTreeItem(drive));

            }
            if (SelectedItemFullPath != null)
            {
                selectFolder(SelectedItemFullPath);
            }
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so a left press anywhere drags it.
            this.DragMove();
        }
        
        private void btnNewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItemFullPath == null)
                return;

            // CreateDirectory also succeeds when "alma" already exists. Any failure leaves the
            // tree untouched.
            string newfolder = Path.Combine(SelectedItemFullPath, "alma");

            try
            {
                Directory.CreateDirectory(newfolder);
                treeFolderSelect.Items.Clear();
                foreach (var drive in DriveInfo.GetDrives())
                {
                    treeFolderSelect.Items.Add(CreateTreeItem(drive));
                }
                if (newfolder != null)
                    selectFolder(newfolder);
            }
            catch (Exception ex)
            {
            }


        }

        private void AddFilesToFolder_Click(object sender, RoutedEventArgs e)
        {
        }

    }
}
