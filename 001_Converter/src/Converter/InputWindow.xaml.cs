/*
 * Asks for a name and passes it to the owning SelectFolderWindow through createfoldername if the
 * text contains none of the characters tested in checkInput, then closes. Otherwise the window
 * stays open and the text box border changes colour. Dragging anywhere on the window moves it, and
 * Cancel closes it without setting anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Converter
{
    /// <summary>
    /// Interaction logic for InputWindow.xaml
    /// </summary>
    public partial class InputWindow : Window
    {
        public InputWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Draggable window
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        /// <summary>
        /// Cancel
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Ok
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // kiemelem a texbox-ot a tartlom alapjan
            if(checkInput(txtInput.Text) == false)
            {
                // No listed character was found. The owner must be a SelectFolderWindow, because
                // the cast result is used without a check.
                BrushConverter bc = new BrushConverter();
                txtInput.BorderBrush = (Brush)bc.ConvertFromString("#FF727272");
                (this.Owner as SelectFolderWindow).createfoldername = txtInput.Text;
                this.Close();    
            }
            else
            {
                // At least one listed character was found, so the dialog stays open with a
                // different border colour.
                BrushConverter bc = new BrushConverter();
                txtInput.BorderBrush = (Brush)bc.ConvertFromString("#FFD61C1C");       
            }
        }

        /// <summary>
        /// Check input
        /// </summary>
        private bool checkInput(string input)
        {
            // Returns true when the input contains any listed character, so false means the name
            // is accepted; an empty string returns false.
            bool hasInvalidCharacter = false;
            char[] filesystemcharacters = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            foreach (char c in filesystemcharacters)
            {
                if (input.Contains(c))
                {
                    hasInvalidCharacter = true;
                }
            }
            return hasInvalidCharacter;
        }
    }
}
