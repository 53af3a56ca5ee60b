// What Silverlight's XAML compiler generates for App.xaml.
using System;

namespace Silverlight
{
    public partial class App : System.Windows.Application
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new Uri("/Silverlight;component/App.xaml", UriKind.Relative));
        }
    }
}
