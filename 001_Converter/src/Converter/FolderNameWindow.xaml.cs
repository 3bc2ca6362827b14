/*
 * Asks for a folder name, checks it and creates that folder under the parent path given to the
 * constructor. When the name is empty, has invalid characters, already exists or cannot be
 * created, the window stays open with an error text. The text travels through the errormsg field:
 * checkName and addfolder set it first, then colorRed or colorDefault recolor the box border and
 * copy it into txtErrormsg. After the window closes, the caller can read created and path. created
 * is true only when CreateDirectory returned without throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.IO;

namespace Converter
{
    /// <summary>
    /// Interaction logic for FolderNameWindow.xaml
    /// </summary>
    public partial class FolderName : Window
    {
        public string errormsg;

        public string path { get; set; }
        public string parent;
        public bool created { get; set; }

        public FolderName(string p)
        {
            InitializeComponent();

            parent = p;
        }

        /// <summary>
        /// Shows errormsg as it stands, so callers assign it before calling.
        /// </summary>
        public void colorRed(TextBox obj)
        {
            BrushConverter brush = new BrushConverter();
            obj.BorderBrush = brush.ConvertFromString("#FFD61C1C") as Brush;
            txtErrormsg.Text = errormsg;
        }

        public void colorDefault(TextBox obj)
        {
            BrushConverter brush = new BrushConverter();
            obj.BorderBrush = brush.ConvertFromString("#FF727272") as Brush;
            txtErrormsg.Text = errormsg;
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private bool checkName(string name)
        {
            // A name made only of spaces counts as empty.
            if (name.Trim().Length == 0)
            {
                errormsg = Converter.Properties.Resources.labelErrorFolderNameEmpty;
                colorRed(textFolderName);
                return false;
            }

            // Both system lists are joined and escaped into one regex character class, so any
            // single listed character rejects the name.
            string invalidChars = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());

            Regex containsABadCharacter = new Regex("[" + Regex.Escape(invalidChars) + "]");
            if (containsABadCharacter.Match(name).Length > 0)
            {
                errormsg = Converter.Properties.Resources.labelErrorInvalidCharaters;
                colorRed(textFolderName);
                return false;
            }

            errormsg = "";
            colorDefault(textFolderName);
            return true;
        }

        private void addfolder()
        {
            created = false;
            // The name is trimmed here as well, so leading and trailing spaces never reach the
            // combined path.
            if (checkName(textFolderName.Text.Trim()))
            {
                path = Path.Combine(parent, textFolderName.Text.Trim());
                try
                {
                    // An existing folder is reported, not reused, and the window stays open for
                    // another name.
                    if (Directory.Exists(path))
                    {
                        errormsg = Converter.Properties.Resources.labelErrorFolderAlreadyExists;
                        colorRed(textFolderName);
                    }
                    else
                    {
                        Directory.CreateDirectory(path);
                        errormsg = "";
                        colorDefault(textFolderName);
                        created = true;
                        this.Close();
                    }
                }
                catch
                {
                    // Any exception from the existence check or from CreateDirectory ends here,
                    // and created stays false.
                    created = false;
                    errormsg = Converter.Properties.Resources.labelErrorCreationFailed;
                    colorRed(textFolderName);
                }
            }

        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            addfolder();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textFolderName.Focusable = true;
            System.Windows.Input.Keyboard.Focus(textFolderName);
        }

        /// <summary>
        /// Runs the same add path as the Add button, for the command bound in XAML.
        /// </summary>
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            addfolder();
        }

    }
}
