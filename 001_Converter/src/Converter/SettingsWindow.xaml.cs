/*
 * Loads saved application settings into the window's controls, enables each format's parameter
 * button according to flags on a licence object, and writes the controls back when Save is
 * pressed. Save first runs checkSettings, which validates the log folder (creating it and writing
 * a probe file) and the post-conversion application call text, and marks bad fields with a colored
 * border. Settings are stored, and the six per-format parameter groups plus the application
 * settings are saved, only when both checks pass. The format buttons open a modal Switches dialog
 * for one slide format, passing on the licence held in the field. Other handlers browse for or
 * empty the log folder and let the user drag the window, switching resize mode during the drag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Converter
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Licence given to the constructor; each format button passes it on to the Switches
        /// dialog.
        /// </summary>
        private Licence licence;

        public SettingsWindow(Licence lic)
        {
            InitializeComponent();

            txtLog.Text = Properties.Settings.Default.Logfolder;
            licence = lic;

            panelSettings.Visibility = Visibility.Visible;

            logging.IsChecked = Properties.Settings.Default.Logging;
            autostart.IsChecked = Properties.Settings.Default.AutomaticStart;
            chbxAppCall.IsChecked = Properties.Settings.Default.ApplicationCallAfterConverting;
            checkboxRemoveManualFinishedItem.IsChecked = Properties.Settings.Default.RemoveManualFinishedItem;
            checkboxRemoveExternalFinishedItem.IsChecked = Properties.Settings.Default.RemoveExternalFinishedItem;
            txtAppCallSettings.Text = Properties.Settings.Default.ApplicationCallAfterConvertingSettings;

            // Each block enables one format's parameter button only when the licence grants that
            // conversion; the constructor does not change the MRXS button.
            if(lic.AperioToMrxs)
            {
                btnSetAperioInput.IsEnabled = true;
            }
            else
            {
                btnSetAperioInput.IsEnabled = false;
            }

            if (lic.HamamatsuToMrxs)
            {
                btnSetHamamatsuInput.IsEnabled = true;
            }
            else
            {
                btnSetHamamatsuInput.IsEnabled = false;
            }

            if (lic.RocheTiffToMrxs)
            {
                btnSetRocheTiffInput.IsEnabled = true;
            }
            else
            {
                btnSetRocheTiffInput.IsEnabled = false;
            }

            if (lic.TiffToMrxs)
            {
                btnSetPlainTiffInput.IsEnabled = true;
            }
            else
            {
                btnSetPlainTiffInput.IsEnabled = false;
            }

            if (lic.ImageToMrxs)
            {
                btnSetImageInput.IsEnabled = true;
            }
            else
            {
                btnSetImageInput.IsEnabled = false;
            }

        }

        private void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // checkSettings returns true only when no check failed; otherwise the window stays
            // open with red-bordered fields and nothing is stored.
            if (checkSettings() == true)
            {
                // The cleaned folder text is stored even when logging is unchecked.
                Properties.Settings.Default.Logfolder = CorrectPath(txtLog.Text);
                // Empty text never reaches here because checkLog rejects it, so a checked box
                // turns logging on; a null IsChecked from a three-state box matches neither branch
                // and keeps the stored value.
                if (logging.IsChecked == true && txtLog.Text != string.Empty)
                    Properties.Settings.Default.Logging = true;
                else if (logging.IsChecked == false) 
                    Properties.Settings.Default.Logging = false;

                Properties.Settings.Default.AutomaticStart = autostart.IsChecked == true;
                Properties.Settings.Default.RemoveManualFinishedItem = checkboxRemoveManualFinishedItem.IsChecked == true;
                Properties.Settings.Default.RemoveExternalFinishedItem = checkboxRemoveExternalFinishedItem.IsChecked == true;
                if (chbxAppCall.IsChecked == true && txtAppCallSettings.Text != string.Empty)
                    Properties.Settings.Default.ApplicationCallAfterConverting = true;
                else if (chbxAppCall.IsChecked == false)
                    Properties.Settings.Default.ApplicationCallAfterConverting = false;
                Properties.Settings.Default.ApplicationCallAfterConvertingSettings = txtAppCallSettings.Text.Trim();
                // Cancel and the close button only close the window, so none of these groups is
                // written to storage unless Save succeeds.
                DefaultParameters.MrxsInput.Default.Save();
                DefaultParameters.AperioInput.Default.Save();
                DefaultParameters.HamamatsuInput.Default.Save();
                DefaultParameters.ImageInput.Default.Save();
                DefaultParameters.RocheTiffInput.Default.Save();
                DefaultParameters.TiffInput.Default.Save();
                Converter.Properties.Settings.Default.Save();

                Close();
            }
        }

        private void btnSetMrxsInput_Click(object sender, RoutedEventArgs e)
        {
            // Opens the parameter dialog modally for one format; the owner is this window's own
            // owner cast with as, so it is null when that owner is not a MainWindow.
            new Switches(licence, null, true, ConverterService.SlideFormat.MRXS, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        private void btnSetAperioMrxs_Click(object sender, RoutedEventArgs e)
        {
            new Switches(licence, null, true, ConverterService.SlideFormat.SVS, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        private void btnSetHamamatsuInput_Click(object sender, RoutedEventArgs e)
        {
            new Switches(licence, null, true, ConverterService.SlideFormat.NDPI, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        private void btnSetRocheTiffInput_Click(object sender, RoutedEventArgs e)
        {
            new Switches(licence, null, true, ConverterService.SlideFormat.ROCHE, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        private void btnSetPlainTiffInput_Click(object sender, RoutedEventArgs e)
        {
            new Switches(licence, null, true, ConverterService.SlideFormat.TIFF, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        private void btnSetImageInput_Click(object sender, RoutedEventArgs e)
        {
            new Switches(licence, null, true, ConverterService.SlideFormat.JPG, null, null, ConverterService.SlideFormat.NOT_IMPLEMENTED) { Owner = Owner as MainWindow }.ShowDialog();
        }

        /// <summary>
        /// Sets the border to a fixed color that the checks use to flag a field as invalid;
        /// colorDefault below sets the unflagged color.
        /// </summary>
        public void colorRed(TextBox obj)
        {
            BrushConverter bc = new BrushConverter();
            obj.BorderBrush = bc.ConvertFromString(@"#FFD61C1C") as Brush;
        }

        public void colorDefault(TextBox obj)
        {
            BrushConverter bc = new BrushConverter();
            obj.BorderBrush = bc.ConvertFromString(@"#FF727272") as Brush;
        }
        /// <summary>
        /// Returns true when the log folder is invalid, the opposite sense of checkSettings.
        /// </summary>
        private Boolean checkLog()
        {
            bool error = false;
            // Empty text fails even with logging off. With logging on, the text also fails when it
            // ends in a dot, ends in a character not allowed in file names unless it ends as a
            // drive root, or is not rooted: "C:\Logs\" fails on the trailing backslash, "C:\"
            // passes, "C:" fails on the colon, and "Logs" fails as not rooted.
            if (this.txtLog.Text == string.Empty || (logging.IsChecked == true
                && (this.txtLog.Text.Last() == '.'
                || (Array.Exists(Path.GetInvalidFileNameChars(), c => c == this.txtLog.Text.Last())
                && !this.txtLog.Text.EndsWith(":\\"))
                || !Path.IsPathRooted(txtLog.Text))))
            {
                colorRed(txtLog);

                error = true;
            }
            else
            {
                colorDefault(txtLog);
            }
            // Only text that passed the shape check with logging on touches the disk; a missing
            // folder is created first, and a failed create sets the error and leaves the red
            // border.
            if (error == false && this.txtLog.Text != string.Empty && logging.IsChecked == true)
            {
                if (!Directory.Exists(this.txtLog.Text))
                {
                    try
                    {
                        Directory.CreateDirectory(this.txtLog.Text);
                        colorDefault(txtLog);
                    }
                    catch (Exception)
                    {
                        colorRed(txtLog);
                        error = true;
                    }
                }

                // Writes and deletes a probe file to prove the folder is writable, since a folder
                // can exist yet refuse new files. The probe's random name leaves the folder's
                // files alone.
                try
                {
                    string path = Path.Combine(this.txtLog.Text, Path.GetRandomFileName());
                    using (File.Create(path))
                    { }
                    File.Delete(path);
                    colorDefault(txtLog);
                }
                catch (Exception e)
                {
                    colorRed(txtLog);
                    Console.WriteLine(e.Message);
                    error = true;
                }
            }
            // True means the log field is invalid and has been colored red.
            return error;
        }

        /// <summary>
        /// Returns true, meaning invalid, only when the call option is checked and its text is
        /// exactly empty.
        /// </summary>
        public Boolean checkAppCall()
        {
            bool error = false;
            if ((chbxAppCall.IsChecked == true) && (txtAppCallSettings.Text == ""))
            {
                    colorRed(txtAppCallSettings);

                    error = true;
            }
            else
            {
                    colorDefault(txtAppCallSettings);
            }
            return error;
        }

        /// <summary>
        /// Both checks always run, with no early exit, so each bad field gets its red border in one
        /// pass; the result is true when both are valid.
        /// </summary>
        public Boolean checkSettings()
        {
            bool error = false;

            if (checkLog())
                error = true;
            if (checkAppCall())
                error = true;

            return !error;
        }

        //remove trailing backslashes
        private string CorrectPath(string strSource)
        {
            // Trims spaces and strips every trailing backslash, then puts one back after a bare
            // drive: "  D:\Logs\\ " becomes "D:\Logs", and "D:\" becomes "D:" then "D:\".
            if (strSource == string.Empty)
            {
                return string.Empty;
            }

            char[] separator = { '\\' };
            string cleaned = strSource.Trim();
            cleaned = cleaned.TrimEnd(separator);

            // Text of only backslashes or spaces cleans to an empty path.
            if (cleaned.EndsWith(":"))
            {
                // Without the backslash "D:" would name the current folder on that drive, not its
                // root.
                cleaned += @"\";
            }

            return cleaned;
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove moves the window while the left button is held down.
            this.DragMove();
        }

        private void btnBrowseLogFolder_Click(object sender, RoutedEventArgs e)
        {
            SelectFolderWindow selectedFolderWindow = new SelectFolderWindow();
            selectedFolderWindow.Owner = this;
            selectedFolderWindow.getParent(txtLog);
            // A folder is taken only when the dialog returns false and has a non-null selection; a
            // true or null result leaves the text box unchanged.
            Nullable<bool> dialogResult = selectedFolderWindow.ShowDialog();

            if (dialogResult == false)
            {
                if (selectedFolderWindow.selectedfolder != null)
                {
                    txtLog.Text = selectedFolderWindow.selectedfolder;
                }
            }
        }

        private void logging_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears any red border left on the log folder field by a failed check.
            colorDefault(txtLog);
        }

        private void loginoutputfolder_Checked(object sender, RoutedEventArgs e)
        {
            // Checking this option forces the logging checkbox off.
            logging.IsChecked = false;
        }

        private void logging_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void btnDeleteLogFolder_Click(object sender, RoutedEventArgs e)
        {
            string title = "Empty log folder";
            string question = "Do you really want to empty the log folder?";
            // The folder is emptied only when the user confirms with OK.
            ConfirmWindow diag = new ConfirmWindow(ConfirmWindow.DialogType.eOkCancel, title, question) { Owner = this };
            diag.ShowDialog();

            if (diag.IsOK)
            {
                emptyLogFolder();
            }
        }

        /// <summary>
        /// Deletes every file and every subfolder recursively under the path in the text box, not
        /// the saved setting, so unsaved edits to the path decide what is emptied. An empty path or
        /// a missing folder has nothing to empty.
        /// </summary>
        private void emptyLogFolder()
        {
            if (!Directory.Exists(txtLog.Text))
            {
                return;
            }
            DirectoryInfo dir = new DirectoryInfo(txtLog.Text);
            // Files go first, then each subfolder with all its contents; a file that cannot be
            // deleted throws out of this method uncaught, leaving the rest in place.
            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                di.Delete(true);
            }
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Resize mode is switched to NoResize for the drag and set to CanMinimize again in
                // StackPanel_MouseUp, whatever mode it had before.
                if (this.ResizeMode != ResizeMode.NoResize)
                {
                    this.ResizeMode = ResizeMode.NoResize;
                    this.UpdateLayout();
                }
                // DragMove returns only after the mouse button is released.
                this.DragMove();
            }
        }

        private void StackPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.ResizeMode == ResizeMode.NoResize)
            {
                // Restores minimizing after a drag started in StackPanel_MouseDown.
                this.ResizeMode = ResizeMode.CanMinimize;
                this.UpdateLayout();
            }
        }

        private void chbxAppCall_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clears any red border left on the application call field by a failed check.
            colorDefault(txtAppCallSettings);
        }

        private void chbxAppCall_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
