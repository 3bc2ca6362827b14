using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Converter
{
    public class ResourceDictionary : System.Windows.ResourceDictionary, IComponentConnector, IStyleConnector
    {
        private bool _contentLoaded;

        private void btnStatusConnect(object sender, RoutedEventArgs e)
        {
            Command c = ((Button)sender).CommandParameter as Command;
            if (c.Status == ConvertStatus.NotConnected)
            {
                (Application.Current.MainWindow as MainWindow).UpdateQueuePostConnection(c, true);
            }
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }

            this._contentLoaded = true;
            Uri resourceLocater = new Uri("/Converter;component/resources/resourcedictionaries/resourcedictionary.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 1)
            {
                ((Button)target).Click += new RoutedEventHandler(this.btnStatusConnect);
            }
        }
    }
}
