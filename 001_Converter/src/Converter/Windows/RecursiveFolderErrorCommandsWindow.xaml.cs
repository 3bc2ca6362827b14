using System.Windows;

namespace Converter.Windows
{
    /// <summary>
    /// Lists the slides and folders of a folder conversion that failed, with their errors.
    /// </summary>
    public partial class RecursiveFolderErrorCommandsWindow : Window
    {
        public RecursiveFolderErrorCommandsWindow(Command c)
        {
            InitializeComponent();

            Title = Title + ": " + c.InputSlide.name;
            listErrorCommands.ItemsSource = c.errorcommands;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
