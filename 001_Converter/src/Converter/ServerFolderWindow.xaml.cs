/*
 * Provides a window for browsing a server's folder tree and picking a folder, whose path then goes
 * to the main window or to the Switches window. On load, a ServerTreeClass fills treeServer.
 * Expanding a node fetches its subfolders on a BackgroundWorker, while an overlay disables the
 * tree. After a refresh or a reopen with a known folder, selectServerFolderPath walks that
 * folder's parent chain and re-expands the same path under the new root. The static manualexpand
 * flag switches between this restore mode and on-demand loading. If the session is found logged
 * out after a background job, the tree is cleared and switchserver runs unless the window was
 * closed by its button.
 */
using ClCHand.wrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;

namespace Converter
{
    /// <summary>
    /// Interaction logic for ServerFolderWindow.xaml
    /// </summary>
    public partial class ServerFolderWindow : Window
    {
        /// <summary>
        /// Set by OK or by the just-login path; selectedfolder only reads it back.
        /// </summary>
        public FolderData selection { get; set; }
        public FolderData selectedfolder

        {
            get
            {
                return selection;
            }
            set
            {

            }
        }

        public SeClientConnectionHandler client = null;
        /// <summary>
        /// Static, so shared by every instance: true means expanding a node fetches its subfolders;
        /// false while a restore is pending or running.
        /// </summary>
        public static bool manualexpand = true;
        public bool loggedin = false;
        /// <summary>
        /// Cast to MainWindow when isMain is set and to Switches otherwise in btnOK_Click.
        /// </summary>
        public object actwindow = null;

        /// <summary>
        /// Read only on the just-login path, so it must be set before the window loads when
        /// isJustLogin is true.
        /// </summary>
        public MainWindow mainwin = null;

        public FolderData _sf { get; set; }

        public ServerTreeClass tree = null;

        /// <summary>
        /// True from the start of an expand fetch until it completes; refresh and switch clicks are
        /// ignored meanwhile.
        /// </summary>
        public bool loading = false;

        public bool refreshing = false;

        /// <summary>
        /// Set only by the close button; it suppresses the server switch that otherwise follows a
        /// lost session.
        /// </summary>
        public bool closed = false;

        public bool isSource = false;
        public bool isMain = false;
        public bool isJustLogin = false;

        public ObservableCollection<FolderData> list = new ObservableCollection<FolderData>();
        ServerLoginWindow.LoginInfo actuallogin = new ServerLoginWindow.LoginInfo();

        public ServerConnection connectionServer;

        /// <summary>
        /// sf is a folder to reopen once the tree has loaded; client is taken from the connection.
        /// </summary>
        public ServerFolderWindow(bool source, ServerConnection c, FolderData sf)
        {
            this.InitializeComponent();

            isSource = source;
            connectionServer = c;
            client = c.client;
            this._sf = sf;
        }
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            var refObj = item.Header as FolderData;
            if (refObj != null)
            {
                // Selecting the expanded node raises SelectedItemChanged, which updates the OK
                // button.
                refObj.IsSelected = true;

                if (!refObj.folderloaded)
                {
                    loader.Visibility = Visibility.Visible;
                    treeServer.IsEnabled = false;
                    treeServer.Opacity = 0.2;

                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += bw_expand_DoWork;
                    bw.RunWorkerCompleted += bw_expand_RunWorkerCompleted;
                    bw.RunWorkerAsync(refObj);

                    // Marked as loaded right after the worker starts, not when it finishes, so
                    // collapsing and expanding during the fetch starts no second fetch.
                    refObj.folderloaded = true;
                }
            }
            
        }

        void bw_expand_DoWork(object sender, DoWorkEventArgs e)
        {
            loading = true;
            FolderData item = e.Argument as FolderData;
            // During a restore the fetch is skipped, because the restore worker loads the children
            // along its path itself.
            if (manualexpand)
            {
                item.Items = tree.Subfolders(item, item.id);
            }
            e.Result = item;
        }

        void bw_expand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            loading = false;
            // When manualexpand is false, the overlay is left up because the restore completion
            // handler removes it.
            if (tree.IsLoggedIn)
            {
                if (manualexpand)
                {
                    loader.Visibility = Visibility.Hidden;
                    treeServer.IsEnabled = true;
                    treeServer.Opacity = 1;
                    panelToolbarInput.IsEnabled = true;
                }
            }
            else
            {
                loader.Visibility = Visibility.Hidden;
                treeServer.IsEnabled = true;
                treeServer.Opacity = 1;
                panelToolbarInput.IsEnabled = true;
                // A lost session empties the tree and starts a switch to log in again.
                treeServer.Items.Clear();
                if (!closed)
                {
                    tree.switchserver();                    
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //initialize the tree
            tree = new ServerTreeClass(connectionServer, this, treeServer, loader);
            // initContent runs before IsLoggedIn is checked, so the login state reflects the fresh
            // tree.
            tree.initContent();
            if (tree.IsLoggedIn)
            {
                if (isJustLogin)
                {
                    // In just-login mode the root becomes the main window's output folder and the
                    // window closes at once.
                    selection = tree.initRoot();
                    mainwin.m_SelectedServerOutputFolder = selection;
                    Close();
                }
                else
                {
                    if (_sf != null)
                    {
                        panelToolbarInput.IsEnabled = false;
                        // Records the given folder for a later restore and turns off on-demand
                        // loading; the toolbar stays disabled until the restore finishes.
                        selectedserverfolderbeforerefresh = _sf;
                        manualexpand = false;
                    }
                }
            }
            refreshLoginPicture();
        }
        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            closed = true;
            Close();
        }
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!loading)
            {
                // A visible overlay means another background job is running; starting a refresh
                // then would overlap it.
                if (loader.Visibility != Visibility.Visible)
                {
                    panelToolbarInput.IsEnabled = false;
                    // Remembers the current folder so that selectServerFolderPath can reopen it
                    // once refreshserver has rebuilt the tree.
                    selectedserverfolderbeforerefresh = selectedserverfolder;
                    manualexpand = false;
                    tree.refreshserver();
                }
            }
            this.refreshLoginPicture();
        }

        public void refreshLoginPicture()
        {
            if (tree.IsLoggedIn)
            {
                // The pack URI includes the assembly name so the icon resolves from this
                // assembly's resources; the logout icon shows while logged in and the login icon
                // otherwise.
                string assemblyName = this.GetType().Assembly.GetName().Name;
                string packuri = string.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/cc-mu-btnico-logout.png");
                SessionImage.Source = new BitmapImage(new Uri(packuri));
            }
            else
            {
                string assemblyName = this.GetType().Assembly.GetName().Name;
                string packuri = string.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/cc-mu-btnico-login.png");
                SessionImage.Source = new BitmapImage(new Uri(packuri));
            }  
        }

        private void btnSwitch_Click(object sender, RoutedEventArgs e)
        {
            if(!loading)
            {
                if (loader.Visibility != Visibility.Visible)
                {
                    tree.switchserver();
                }
            }
            this.refreshLoginPicture();
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            FolderData fd = treeServer.SelectedItem as FolderData;

            // With nothing selected, OK does nothing.
            if (fd != null)
            {
                selection = fd;
                if (isMain)
                {
                    (actwindow as MainWindow).SetCCPath(selection, selection.path, selection.serverpath, selection.directorypath);
                    Close();
                }

                else
                {
                    (actwindow as Switches).setCCPath(selection, selection.path, selection.serverpath, selection.directorypath);
                    Close();
                }
            }
        }
        public void initAddButton(FolderData f)
        {
            // Both flags must equal 1; for example read 1 and write 0 disable OK.
            if (f.read == 1 && f.write == 1)
            {
                btnOK.IsEnabled = true;
            }
            else
            {
                btnOK.IsEnabled = false;
            }
        }
        private void treeServer_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

            var folderDatas = treeServer.SelectedItem as FolderData;
            if (folderDatas != null)
            {
                selectedserverfolder = folderDatas;
                initAddButton(folderDatas);
                // During a restore, selection changes do not unlock the toolbar; the restore's
                // completion does.
                if (manualexpand)
                {
                    panelToolbarInput.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Static, so the remembered and current folders survive a refresh and carry over between
        /// instances of this window.
        /// </summary>
        public static FolderData selectedserverfolderbeforerefresh { get; set; }
        public static FolderData selectedserverfolder { get; set; }
        public void selectServerFolderPath(FolderData root)
        {
            manualexpand = false;
            // The flag was just set to false, so this block always runs.
            if (!manualexpand)
            {
                FolderData fd = selectedserverfolderbeforerefresh;
                loader.Visibility = Visibility.Visible;
                treeServer.IsEnabled = false;
                treeServer.Opacity = 0.2;
                panelToolbarInput.IsEnabled = false;

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += bw_selectServerFolder_DoWork;
                bw.RunWorkerCompleted += bw_selectServerFolder_RunWorkerCompleted;
                // The worker gets the remembered folder first and the new root second.
                bw.RunWorkerAsync(new Object[] { fd, root });
            }
        }
        void bw_selectServerFolder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-enables on-demand loading for later user expansions. Selecting the item raises
            // SelectedItemChanged, which updates the OK button. A failed restore, or one with no
            // folder to remember, selects nothing.
            manualexpand = true;
            // Result is read only when Error is null, because reading it on a failed run throws.
            FolderData item = e.Error == null ? e.Result as FolderData : null;
            if (tree.IsLoggedIn)
            {
                if (item != null)
                    item.IsSelected = true;
                loader.Visibility = Visibility.Hidden;
                panelToolbarInput.IsEnabled = true;
                treeServer.IsEnabled = true;
                treeServer.Opacity = 1;
            }
            else
            {
                loader.Visibility = Visibility.Hidden;
                treeServer.IsEnabled = true;
                treeServer.Opacity = 1;
                treeServer.Items.Clear();
                if (!closed)
                {
                    tree.switchserver();
                }
            }
        }
        void bw_selectServerFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            FolderData refObj = (e.Argument as Object[])[0] as FolderData;

            FolderData root = (e.Argument as Object[])[1] as FolderData;
            manualexpand = false;
            if (refObj != null)
            {
                List<FolderData> folders = new List<FolderData>();
                // Collects the chain from the remembered folder upward, stopping at a null parent,
                // a null id or the root id. For example C under B under A under the root gives [C,
                // B, A].
                while ((refObj != null) && (refObj.id != null) && (refObj.id != "ROOTFOLDERGUID"))
                {
                    folders.Add(refObj);
                    refObj = refObj.parent;

                }
                // Reversed to top-down order, [A, B, C], so that each level is looked up inside
                // the previous one.
                folders.Reverse();
                FolderData deepestFolder = root;
                // The root's children are fetched again, and the old nodes are matched by id
                // rather than by reference, since a refresh builds new objects.
                deepestFolder.Items = tree.Subfolders(root, root.id);
                foreach (var f in folders)
                {
                    // A folder on the path that no longer exists is skipped, and the next one is
                    // then searched in the last matched folder.
                    if (deepestFolder.Items.Where(x => x.id == f.id).Count() > 0)
                    {
                        FolderData fs = deepestFolder.Items.ToList().Where(x => x.id == f.id).First();
                        if (fs != null)
                        {
                            fs.IsExpanded = true;
                            fs.Items = tree.Subfolders(fs, fs.id);
                            // Marked as loaded so the Expanded handler fires no second fetch for
                            // this node.
                            fs.folderloaded = true;
                        }
                        deepestFolder = fs;
                    }                     
                }
                // The deepest matched folder, or the root if nothing matched; with no remembered
                // folder, Result stays null and nothing is selected.
                e.Result = deepestFolder;
            }
        }
    }
}
