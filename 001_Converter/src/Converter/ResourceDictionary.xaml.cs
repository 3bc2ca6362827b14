/*
 * Code-behind for a resource dictionary: clicking the status button passes the button's bound
 * Command to the main window's queue update.
 */
using System.Windows;
using System.Windows.Controls;

namespace Converter
{
    public partial class ResourceDictionary : System.Windows.ResourceDictionary
    {
        private void btnStatusConnect(object sender, RoutedEventArgs e)
        {
            Command c = ((Button)sender).CommandParameter as Command;
            // Commands in any other status are ignored.
            if (c.Status == ConvertStatus.NotConnected)
            {
                (Application.Current.MainWindow as MainWindow).UpdateQueuePostConnection(c, true);
            }
        }
    }
}
