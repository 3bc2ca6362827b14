/*
 * Collects a server name, user name, password and secure-connection flag, checks that none is
 * empty and that the server name has no backslash, and passes them to the caller-supplied
 * LoginFunction, whose callback reports the result. While a login runs, the inputs are disabled
 * and the loader is shown. Success stores the echoed values in the static LoginInfoInstance and
 * closes the window. Failure re-enables the form and marks the fields that match the result code.
 * Windows built with the parameterless constructor prefill from LoginInfoInstance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Converter
{
    /// <summary>
    /// Interaction logic for ServerLoginWindow.xaml
    /// </summary>
    public partial class ServerLoginWindow : Window
    {
        /// <summary>
        /// Credentials of the last successful login, as handed back by the LoginFunction callback.
        /// </summary>
        public class LoginInfo
        {
            public string servername { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public bool secureconnection { get; set; }
        }

        /// <summary>
        /// Shared by every instance; set to null when a login starts and filled only when its
        /// callback reports Ok, so after a failed attempt it stays null.
        /// </summary>
        public static LoginInfo LoginInfoInstance { get; set; }
        /// <summary>
        /// Receives server, user, password and secure flag plus a callback; the callback's first
        /// four arguments become LoginInfoInstance on success and its seventh is the result code
        /// compared with ConnectionResult. The bool return value is not read here.
        /// </summary>
        public Func<string, string, string, bool, Action<string, string, string, bool, string, string, int, object>, bool> LoginFunction { get; set; }

        /// <summary>
        /// Compared as int with the callback's result code, so the member order fixes the values:
        /// WrongVersion is 0 and Ok is 5.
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

        /// <summary>
        /// Prefills the fields from the last successful login, or leaves them empty with the secure
        /// connection unchecked.
        /// </summary>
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

        /// <summary>
        /// Reads trimmed inputs and marks empty fields or a server name with a backslash; otherwise
        /// it locks the form and starts the login, whose callback finishes the work.
        /// </summary>
        private void LogIn()
        {
            string servername = textboxServerName.Text.Trim();
            string username = textboxUserName.Text.Trim();
            string password = passwordboxPassword.Password.Trim();
            bool secure = (bool)chbxSecureConnection.IsChecked;
            txtError.Text = string.Empty;
            
            if (servername == string.Empty || servername.Contains("\\") ||
                username == string.Empty ||
                password == string.Empty)
            {
                // Each field is marked or reset separately, so all invalid fields show at once and
                // corrected ones lose their mark.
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

            // Cleared first so a failed attempt does not leave the previous credentials in place.
            LoginInfoInstance = null;

            var tmp = "http://";
            if (servername.StartsWith(tmp))
                servername = servername.Substring(tmp.Length);
            tmp = "https://";
            if (servername.StartsWith(tmp))
                servername = servername.Substring(tmp.Length);

            LoginFunction?.Invoke(servername, username, password, secure, (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
            {
                // On Ok the credentials echoed by the callback are remembered; the window sets
                // DialogResult and closes only while it is loaded and visible.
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
                    if (IsLoaded && Visibility == Visibility.Visible)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    // Any other code re-enables the form and marks the fields it blames:
                    // connection, version and timeout errors mark the server name, a user error
                    // marks the user name, and a general error marks all three. Every failure
                    // shows the same message.
                    EnableText();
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

        /// <summary>
        /// The ColorRed and ColorDefault overloads set the border brush of a text box or password
        /// box from a fixed colour string.
        /// </summary>
        void ColorRed(TextBox obj)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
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

        private void Login_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LogIn();
        }

        /// <summary>
        /// Closes only a loaded, visible window; DialogResult is set to false only when it already
        /// holds a value.
        /// </summary>
        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (IsLoaded && Visibility == Visibility.Visible)
            {
                if (DialogResult.HasValue)
                    DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Locks every input and the login button and dims the form while the login runs, so a
        /// second attempt cannot start; EnableText undoes all of it.
        /// </summary>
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

        /// <summary>
        /// Lets the window be dragged by the panel while the left button is held.
        /// </summary>
        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Focusing the password box clears it, so a prefilled password must be typed again.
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
        /// Focuses the first empty enabled field in server, user, password order, or else the
        /// server name; e.g. a prefilled server and user with an empty password focus the password
        /// box.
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
