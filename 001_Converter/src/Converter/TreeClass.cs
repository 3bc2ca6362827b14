using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace Converter
{
    /// <summary>
    /// Nodes follow the windows' convention. Header is one path segment, Tag holds the DriveInfo or
    /// DirectoryInfo, and a single "Loading..." string marks unloaded children.
    /// </summary>
    public class TreeClass
    {
        public void initDrives(TreeView tree)
        {
            tree.Items.Clear();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives without ready media are skipped, so any listed drive's root can be read.
                if(drive.IsReady)
                    tree.Items.Add(CreateTreeItem(drive));
            }
        }

        public TreeViewItem CreateTreeItem(object o)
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

        public void selectFolder(string path, TreeView treeView)
        {
            // A null path does nothing. "C:\Data\Out" selects and expands C:\, then Data, then
            // Out.
            if (path != null)
            {
                ItemCollection items = treeView.Items;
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
        }

        public void createFolder(string parent, string name)
        {
            // An existing folder is not an error; CreateDirectory returns it unchanged. Failures
            // are only written to the console, never thrown.
            string newfolder = Path.Combine(parent, name);

            try
            {
                // Determine whether the directory exists.
                if (Directory.Exists(newfolder))
                {
                    Console.WriteLine("That path exists already.");
                }

                // Try to create the directory.
                Directory.CreateDirectory(newfolder);
                Console.WriteLine("The directory was created successfully at {0}.", Directory.GetCreationTime(newfolder));

            }
            catch (Exception e)
            {
                Console.WriteLine("The process failed: {0}", e.ToString());
            }
        }
    }
}
