// Stand-in for Silverlight's controls, cursors, images and file dialog: elements hold their properties, nothing is drawn.
// Not the real runtime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace System.Windows.Controls
{
    public class UserControl : FrameworkElement
    {
        public UIElement Content { get; set; }
    }

    public class Canvas : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Image : FrameworkElement
    {
        public System.Windows.Media.ImageSource Source { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public Thickness Padding { get; set; }
    }

    /// <summary>Reads the chosen paths, separated by ';', from one console line; an empty line cancels.</summary>
    public class OpenFileDialog
    {
        private string[] _paths = new string[0];

        public bool Multiselect { get; set; }
        public string Filter { get; set; }

        public FileInfo File
        {
            get { return Files.FirstOrDefault(); }
        }

        public IEnumerable<FileInfo> Files
        {
            get { return _paths.Take(Multiselect ? _paths.Length : 1).Select(path => new FileInfo(path)); }
        }

        public bool? ShowDialog()
        {
            if (!UIElement.UserInitiated) throw new SecurityException("Dialogs must be user-initiated.");
            Console.WriteLine("Open file dialog (filter: " + Filter + "), paths separated by ';':");
            string line = Console.ReadLine();
            if (string.IsNullOrEmpty(line)) return false;
            // Paths are kept without any check that the files exist, unlike Silverlight's dialog,
            // which returns only files the user picked from disk.
            _paths = line.Split(';');
            return true;
        }
    }
}

namespace System.Windows.Input
{
    public class Cursor
    {
        internal Cursor()
        {
        }
    }

    public static class Cursors
    {
        public static readonly Cursor Arrow = new Cursor();
        public static readonly Cursor Eraser = new Cursor();
        public static readonly Cursor Hand = new Cursor();
        public static readonly Cursor IBeam = new Cursor();
        public static readonly Cursor None = new Cursor();
        public static readonly Cursor SizeNS = new Cursor();
        public static readonly Cursor SizeWE = new Cursor();
        public static readonly Cursor Stylus = new Cursor();
        public static readonly Cursor Wait = new Cursor();
    }

    public class MouseButtonEventArgs : EventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}

namespace System.Windows.Media
{
    public class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : System.Windows.Media.ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; private set; }
    }
}
