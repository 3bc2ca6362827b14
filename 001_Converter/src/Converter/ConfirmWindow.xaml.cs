/*
 * Shows a confirmation window with a title, a message and an OK button, a Cancel button or both,
 * chosen by DialogType. It reports through IsOK whether the user confirmed. The close, Cancel and
 * OK handlers all close the window, and only OK sets IsOK to true.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Converter
{
    /// <summary>
    /// Interaction logic for ConfirmWindow.xaml
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        /// <summary>
        /// Stays false unless btnOK_Click runs, so closing by the close button or by Cancel both
        /// read as not confirmed.
        /// </summary>
        public bool IsOK { get; private set; }
        public enum DialogType
        {
            eCancel = 1,
            eOk = 2,
            eOkCancel = 3
        }

        public ConfirmWindow(DialogType type, string title, string msg)
        {
            InitializeComponent();

            txtConfirmHeader.Content = title;
            txtConfirmMsg.Text = msg;
            IsOK = false;

            // Hidden keeps the hidden button's layout space. A value outside the three members
            // matches no case and leaves the visibilities set in XAML.
            switch (type)
            {
                case DialogType.eOkCancel:
                    btnOK.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;
                    break;
                case DialogType.eOk:
                    btnOK.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Hidden;
                    break;
                case DialogType.eCancel:
                    btnOK.Visibility = Visibility.Hidden;
                    btnCancel.Visibility = Visibility.Visible;
                    break;

            }
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Resizing is switched off for the drag and switched back on in
                // StackPanel_MouseUp.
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
            // Sets CanMinimize whatever mode the window had before the drag.
            if (ResizeMode == ResizeMode.NoResize)
            {
                ResizeMode = ResizeMode.CanMinimize;
                this.UpdateLayout();
            }
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsOK = false;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            IsOK = true;
            Close();
        }

    }
}
