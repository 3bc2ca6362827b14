using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

using Converter;
using System.Reflection;

namespace Converter
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// The program's stability flag; the banner check below shows the red unreleased-version
        /// banner for any value but RTM (in any letter case).
        /// </summary>
        private const string ReleaseType = _calvoNor.VersionInformation._StabilityFlag;

        public AboutWindow()
        {
            InitializeComponent();

            // MainWindow.ms_Licence must already be assigned when this window is built, because
            // its licencedFeatures text fills the licence box further down.
            Licence licences = MainWindow.ms_Licence;

            // A null App value means no override was supplied, so the compiled-in product version
            // and stability flag are shown instead.
            if (App.buildVersion == null)
            {
                txtBuild.Text = "Build: " + _calvoNor.VersionInformation.ProductVersionInfo + " " + _calvoNor.VersionInformation._StabilityFlag;
            }
            else
            {
                txtBuild.Text = "Build: " + App.buildVersion;
            }

            if (App.copyright == null)
            {
                txtCopyright.Text = "Copyright © " + "2001-2020 CALVONOR Ltd.";
            }
            else
            {
                txtCopyright.Text = App.copyright;
            }

            if (App.userVersion == null)
            {
                txtVersion.Text = "Version: " + _calvoNor.VersionInformation._UserVersion;
            }
            else
            {
                txtVersion.Text = "Version: " + App.userVersion;
            }

            txtLicence.Text = licences.licencedFeatures();

            // The file on disk is checked first, so a logo placed in Resources next to the
            // executable replaces the embedded one without a rebuild.
            if (System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "about-logo.png")))
            {
                Uri logoUri = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "about-logo.png"), UriKind.RelativeOrAbsolute);
                imageMain.Source = BitmapFrame.Create(logoUri);
            }
            else
            {
                string assemblyName = this.GetType().Assembly.GetName().Name;
                String url = String.Format("pack://application:,,,/{0};component/{1}", assemblyName, "Resources/Icons/about-logo.png");
                imageMain.Source = new BitmapImage(new Uri(url));
            }

            if (ReleaseType.Equals("RTM", StringComparison.OrdinalIgnoreCase))
            {
                txtUnreleasedVersion.Visibility = Visibility.Collapsed;
            }
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The mode is changed only if it is not already NoResize, and UpdateLayout applies
                // the change before DragMove begins.
                if (ResizeMode != ResizeMode.NoResize)
                {
                    ResizeMode = ResizeMode.NoResize;
                    this.UpdateLayout();
                }
                DragMove();
            }
        }

        private void StackPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ResizeMode == ResizeMode.NoResize)
            {
                // Resizing is put back as CanMinimize, whatever mode the window had before the
                // press.
                ResizeMode = ResizeMode.CanMinimize;
                this.UpdateLayout();
            }
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
