using ClCHand.wrapper;
using Microsoft.Win32;
using SlideConverter2Interface.wrapper;
using SlideIOModuleInterface.wrapper;
using SlideReaderTDHInterface.wrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.TextFormatting;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Win32.SafeHandles;

namespace Converter
{
    public sealed class ErrorLogSingleton
    {
        /// <summary>
        /// Runs once, on first access to Instance, before any caller sees it; the runtime
        /// guarantees a single run even when threads race to read Instance.
        /// </summary>
        static ErrorLogSingleton()
        {
			Instance = new ErrorLog.CSeErrorLogFile("2.3.2.119024",
													"^/modules/Converter/Releases/CNV_2.3.2_release",
													"d:\\Build\\workspace\\Converter_2.3.2_release", true, true);
        }

        public static ErrorLog.CSeErrorLogFile Instance { get; private set; }

        /// <summary>
        /// The private constructor leaves Instance as the only way to get the log.
        /// </summary>
        private ErrorLogSingleton() { }
    }
    /// <summary>
    /// Encrypts and decrypts strings with Windows DPAPI, bound to the signed-in Windows user.
    /// </summary>
    class PasswordProtection
    {
        // Create byte array for additional entropy when using Protect method.
        static byte[] s_aditionalEntropy = { 0, 0, 0, 0, 0 };

        /// <summary>
        /// Returns raw cipher bytes, or null on any failure. Unprotect expects these bytes as a
        /// Base64 string, so callers must Base64-encode the result before storing it.
        /// </summary>
        public static byte[] Protect(string data)
        {
            try
            {
                // Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
                //  only by the same current user.
                return ProtectedData.Protect(Encoding.ASCII.GetBytes(data), s_aditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("Data was not encrypted. An error occurred.");
                Console.WriteLine(e.ToString());
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null or non-Base64 string, for bytes from another user or another
        /// entropy value, and for any other failure. Callers must check for null before use.
        /// </summary>
        public static string Unprotect(string str)
        {
            //Decrypt the data using DataProtectionScope.CurrentUser.
            try
            {
                byte[] bytes = Convert.FromBase64String(str);

                // The entropy passed here must be the same array Protect used, or decryption
                // fails.
                return Encoding.ASCII.GetString(ProtectedData.Unprotect(bytes, s_aditionalEntropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("Data was not decrypted. An error occurred.");
                Console.WriteLine(e.ToString());
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Builds a rectangle at the origin from two bound sizes. For example, (200.0, 150.0) gives
    /// Rect(0, 0, 200, 150).
    /// </summary>
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both values must be boxed doubles, or the cast throws. A binding that is not yet
            // resolved passes something else.
            double x = (double)values[0];
            double y = (double)values[1];
            
            // Rect throws ArgumentException for a negative width or height.
            var s = new System.Windows.Rect(0, 0, x, y);
            return s;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Interaction logic for ServerFolderWindow.xaml
    /// </summary>
    public partial class ServerFolderWindow : Window
    {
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
        /// Static, so it is shared by every ServerFolderWindow. While it is false, expanding a node
        /// loads nothing, because a path restore is filling the tree itself.
        /// </summary>
        public static bool manualexpand = true;
        public bool loggedin = false;
        public object actwindow = null;

        public MainWindow mainwin = null;

        public FolderData _sf { get; set; }

        public ServerTreeClass tree = null;

        public bool loading = false;

        public bool refreshing = false;

        public bool closed = false;

        public bool isSource = false;
        public bool isMain = false;
        public bool isJustLogin = false;

        public ObservableCollection<FolderData> list = new ObservableCollection<FolderData>();
        ServerLoginWindow.LoginInfo actuallogin = new ServerLoginWindow.LoginInfo();

        public ServerConnection connectionServer;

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
            // Expanded bubbles up from nested items, so OriginalSource is the item actually
            // opened, not the tree.
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            var refObj = item.Header as FolderData;
            if (refObj != null)
            {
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

                    // Set as soon as the worker starts, so collapsing and re-expanding during the
                    // load does not start a second load of the same folder.
                    refObj.folderloaded = true;
                }
            }
            
        }

        /// <summary>
        /// Runs off the UI thread. The result carries the folder back to the completion handler.
        /// </summary>
        void bw_expand_DoWork(object sender, DoWorkEventArgs e)
        {
            loading = true;
            FolderData item = e.Argument as FolderData;
            if (manualexpand)
            {
                ObservableCollection<FolderData> il = tree.Subfolders(item, item.id);
                // A new collection goes through the Items setter, which raises PropertyChanged, so
                // the tree rebuilds this node's children.
                item.Items = il;
            }
            e.Result = item;
        }

        /// <summary>
        /// Runs on the UI thread. If a restore is in progress (manualexpand false), the overlay
        /// stays up, because the restore's completion handler hides it.
        /// </summary>
        void bw_expand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            loading = false;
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
                // The session was lost, so the tree is emptied. A new login is offered only if the
                // user has not closed the window.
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
            tree.initContent();
            if (tree.IsLoggedIn)
            {
                // Login-only mode: the root becomes the main window's output folder, and the
                // dialog closes without showing the tree.
                if (isJustLogin)
                {
                    selection = tree.initRoot();
                    mainwin.m_SelectedServerOutputFolder = selection;
                    Close();
                }
                else
                {
                    if (_sf != null)
                    {
                        panelToolbarInput.IsEnabled = false;
                        // selectServerFolderPath reads this static to know which folder to reopen.
                        // The toolbar stays off until that restore finishes.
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
                if (loader.Visibility != Visibility.Visible)
                {
                    panelToolbarInput.IsEnabled = false;
                    // Remembers the current folder so the tree can reopen it after the reload.
                    // manualexpand is cleared so expansions during the reload do not fetch
                    // anything.
                    selectedserverfolderbeforerefresh = selectedserverfolder;
                    manualexpand = false;
                    tree.refreshserver();
                }
            }
            this.refreshLoginPicture();
        }

        /// <summary>
        /// The button shows the logout icon while logged in and the login icon otherwise. The pack
        /// URI names this assembly, so the resource resolves from whichever assembly holds the
        /// window.
        /// </summary>
        public void refreshLoginPicture()
        {
            if (tree.IsLoggedIn)
            {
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

            if (fd != null)
            {
                selection = fd;
                // actwindow must be a MainWindow when isMain is set, and a Switches window
                // otherwise. Any other type leaves the cast null and the call throws.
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
        /// <summary>
        /// Only a folder whose read and write flags are both exactly 1 can be chosen as a target.
        /// Any other value disables OK.
        /// </summary>
        public void initAddButton(FolderData f)
        {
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
            // SelectedItem is null after the tree is cleared, so there is nothing to update.
            if (folderDatas != null)
            {
                selectedserverfolder = folderDatas;
                initAddButton(folderDatas);
                // During a restore the toolbar stays disabled until the restore completes.
                if (manualexpand)
                {
                    panelToolbarInput.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Both are static, so the last selection outlives the window and is seen by the next one
        /// opened.
        /// </summary>
        public static FolderData selectedserverfolderbeforerefresh { get; set; }
        public static FolderData selectedserverfolder { get; set; }
        public void selectServerFolderPath(FolderData root)
        {
            manualexpand = false;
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
                // Array order matters: the worker reads the folder to restore at index 0 and the
                // root at index 1.
                bw.RunWorkerAsync(new Object[] { fd, root });
            }
        }
        void bw_selectServerFolder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-enables on-demand loading for later user expansions. Selecting the item raises
            // SelectedItemChanged, which updates the OK button. A failed restore, or one with no
            // folder to remember, selects nothing.
            manualexpand = true;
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
        /// <summary>
        /// Rebuilds the path from the root down to the remembered folder, loading each level fresh.
        /// With no folder to remember, no result is set.
        /// </summary>
        void bw_selectServerFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            FolderData refObj = (e.Argument as Object[])[0] as FolderData;

            FolderData root = (e.Argument as Object[])[1] as FolderData;
            manualexpand = false;
            if (refObj != null)
            {
                List<FolderData> folders = new List<FolderData>();
                // Walks up the parent links. It stops before the node with the root marker id or a
                // null id, so the root itself is not in the list.
                while ((refObj != null) && (refObj.id != null) && (refObj.id != "ROOTFOLDERGUID"))
                {
                    var folder = refObj;
                    folders.Add(folder);
                    refObj = refObj.parent;

                }
                // Turns the list into root-first order. For example, target C under B under A
                // gives [C, B, A], which becomes [A, B, C].
                folders.Reverse();
                FolderData sourceag = root;
                sourceag.Items = tree.Subfolders(root, root.id);
                foreach (var f in folders)
                {
                    // Matches by id, not by reference, because Subfolders returns new FolderData
                    // objects that differ from the remembered ones. If a level is missing, the
                    // search keeps going in the last folder that matched.
                    if (sourceag.Items.Where(x => x.id == f.id).Count() > 0)
                    {
                        FolderData fs = sourceag.Items.ToList().Where(x => x.id == f.id).First();
                        if (fs != null)
                        {
                            fs.IsExpanded = true;
                            ObservableCollection<FolderData> il = tree.Subfolders(fs, fs.id);
                            fs.Items = il;
                            // Marks the level as loaded, so the Expanded handler does not fetch it
                            // a second time.
                            fs.folderloaded = true;
                        }
                        sourceag = fs;
                    }                     
                }
                // The deepest folder reached. If nothing matched, this is the root.
                e.Result = sourceag;
            }
        }
    }

    /// <summary>
    /// Interaction logic for ServerLoginWindow.xaml
    /// </summary>
    public partial class ServerLoginWindow : Window
    {
        public class LoginInfo
        {
            public string servername { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public bool secureconnection { get; set; }
        }

        /// <summary>
        /// Static: it holds the last successful login, used to prefill the next dialog. It is
        /// cleared at the start of every attempt.
        /// </summary>
        public static LoginInfo LoginInfoInstance { get; set; }
        /// <summary>
        /// Takes server, user, password and the secure flag, plus a callback. The callback's int
        /// argument is a ConnectionResult value.
        /// </summary>
        public Func<string, string, string, bool, Action<string, string, string, bool, string, string, int, object>, bool> LoginFunction { get; set; }

        /// <summary>
        /// Compared as ints against the codes LoginFunction reports (WrongVersion = 0 up to Ok =
        /// 5). Reordering the members changes that mapping.
        /// </summary>
        private enum ConnectionResult
        {
            WrongVersion,
            TimeOut,
            ConnectionError,
            UserError,
            Error,
            Ok
        }

        public ServerLoginWindow()
        {
            InitializeComponent();

            if (LoginInfoInstance != null)
            {                
                textboxServerName.Text = LoginInfoInstance.servername;
                textboxUserName.Text = LoginInfoInstance.username;
                passwordboxPassword.Password = LoginInfoInstance.password;
                chbxSecureConnection.IsChecked = LoginInfoInstance.secureconnection;
            }
            else
            {
                textboxServerName.Text = string.Empty;
                textboxUserName.Text = string.Empty;
                passwordboxPassword.Password = string.Empty;
                chbxSecureConnection.IsChecked = false;
            }
        }

        public ServerLoginWindow(string strServerName, string strUserName, string strPassword, bool bSecureConnection)
        {
            InitializeComponent();
            textboxServerName.Text = strServerName;
            textboxUserName.Text = strUserName;
            passwordboxPassword.Password = strPassword;
            chbxSecureConnection.IsChecked = bSecureConnection;
        }

        private void LogIn()
        {
            string servername = textboxServerName.Text.Trim();
            string username = textboxUserName.Text.Trim();
            string password = passwordboxPassword.Password.Trim();
            bool secure = (bool)chbxSecureConnection.IsChecked;
            txtError.Text = string.Empty;
            
            // A server name that is empty or contains a backslash is rejected before any
            // connection. All fields are checked together, so every bad field turns red at once.
            if (servername == string.Empty || servername.Contains("\\") ||
                username == string.Empty ||
                password == string.Empty)
            {
                if (servername == string.Empty || servername.Contains("\\"))
                    ColorRed(textboxServerName);
                else ColorDefault(textboxServerName);
                if (username == string.Empty)
                    ColorRed(textboxUserName);
                else ColorDefault(textboxUserName);
                if (password == string.Empty)
                    ColorRed(passwordboxPassword);
                else ColorDefault(passwordboxPassword);
                return;
            }

            ColorDefault(textboxServerName);
            ColorDefault(textboxUserName);
            ColorDefault(passwordboxPassword);
            DisableText();

            LoginInfoInstance = null;

            var tmp = "http://";
            if (servername.StartsWith(tmp))
                servername = servername.Substring(tmp.Length);
            tmp = "https://";
            if (servername.StartsWith(tmp))
                servername = servername.Substring(tmp.Length);

            LoginFunction?.Invoke(servername, username, password, secure, (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
            {
                if (connectionresult1 == (int)ConnectionResult.Ok)
                {
                    LoginInfoInstance = new LoginInfo()
                    {
                        servername = servername1,
                        username = username1,
                        password = password1,
                        secureconnection = secureconnection1
                    };
                    ColorDefault(textboxServerName);
                    ColorDefault(textboxUserName);
                    ColorDefault(passwordboxPassword);
                    // DialogResult can only be set while the window is shown, so it is set only
                    // when the window is loaded and visible.
                    if (IsLoaded && Visibility == Visibility.Visible)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    EnableText();
                    // Connection, version and timeout failures point to the server field. A user
                    // error points to the user name, and a general error marks all three fields.
                    if (connectionresult1 == (int)ConnectionResult.ConnectionError || connectionresult1 == (int)ConnectionResult.WrongVersion ||
                        connectionresult1 == (int)ConnectionResult.TimeOut)
                        ColorRed(textboxServerName);
                    if (connectionresult1 == (int)ConnectionResult.UserError)
                        ColorRed(textboxUserName);
                    if (connectionresult1 == (int)ConnectionResult.Error)
                    {
                        ColorRed(textboxServerName);
                        ColorRed(passwordboxPassword);
                        ColorRed(textboxUserName);
                    }
                    Console.WriteLine(Properties.Resources.labelErrorServerConnectionError);
                    txtError.Text = Properties.Resources.labelErrorServerConnectionError;
                }
            });
        }

        void ColorRed(TextBox obj)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            // The red used to flag a field that failed validation or login.
            obj.BorderBrush = bc.ConvertFromString("#FFD61C1C") as System.Windows.Media.Brush;
        }

        void ColorRed(System.Windows.Controls.PasswordBox obj)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            obj.BorderBrush = bc.ConvertFromString("#FFD61C1C") as System.Windows.Media.Brush;
        }

        void ColorDefault(System.Windows.Controls.TextBox obj)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            // The same border colour the XAML gives these fields, so a reset looks like the
            // initial state.
            obj.BorderBrush = bc.ConvertFromString("#FF727272") as System.Windows.Media.Brush;
        }

        void ColorDefault(System.Windows.Controls.PasswordBox obj)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            obj.BorderBrush = bc.ConvertFromString("#FF727272") as System.Windows.Media.Brush;
        }

        private void loginbutton_Click(object sender, RoutedEventArgs e)
        {
            LogIn();
        }

        /// <summary>
        /// Reached through the Enter key binding, so Enter and the button take the same path.
        /// </summary>
        private void Login_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LogIn();
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && Visibility == Visibility.Visible)
            {
                if (DialogResult.HasValue)
                    DialogResult = false;
                Close();
            }
        }

        void DisableText()
        {
            textboxServerName.IsEnabled = false;
            textboxUserName.IsEnabled = false;
            passwordboxPassword.IsEnabled = false;
            chbxSecureConnection.IsEnabled = false;
            btnLogin.IsEnabled = false;
            loader.Visibility = Visibility.Visible;
            form.Opacity = 0.2;
        }

        void EnableText()
        {
            textboxServerName.IsEnabled = true;
            textboxUserName.IsEnabled = true;
            passwordboxPassword.IsEnabled = true;
            chbxSecureConnection.IsEnabled = true;
            btnLogin.IsEnabled = true;
            loader.Visibility = Visibility.Hidden;
            form.Opacity = 1;
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Entering the field always clears it. HandleFocus focuses this field only when it is
        /// already empty, so a prefilled password survives the dialog opening.
        /// </summary>
        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            passwordboxPassword.Password = string.Empty;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HandleFocus();
        }

        /// <summary>
        /// Focuses the first empty enabled field, in the order server, user, password. If none is
        /// empty, it falls back to the server field.
        /// </summary>
        private void HandleFocus()
        {
            if (textboxServerName.Text == string.Empty && textboxServerName.IsEnabled)
                textboxServerName.Focus();
            else if (textboxUserName.Text == string.Empty && textboxUserName.IsEnabled)
                textboxUserName.Focus();
            else if (passwordboxPassword.Password == string.Empty && passwordboxPassword.IsEnabled)
                passwordboxPassword.Focus();
            else if (textboxServerName.IsEnabled)
                textboxServerName.Focus();
        }
    }
}
