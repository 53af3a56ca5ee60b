// What Silverlight's XAML compiler generates for Page.xaml.
using System;
using System.Windows.Controls;

namespace Silverlight
{
    public partial class Page : UserControl
    {
        internal Canvas LayoutRoot;
        internal Image Image1;
        internal TextBlock Text1;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new Uri("/Silverlight;component/Page.xaml", UriKind.Relative));
            LayoutRoot = (Canvas)FindName("LayoutRoot");
            Image1 = (Image)FindName("Image1");
            Text1 = (TextBlock)FindName("Text1");
        }
    }
}
