// Stand-in for Silverlight's application model and element tree: elements hold their properties, nothing is drawn.
// Not the real runtime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public event EventHandler<StartupEventArgs> Startup;
        /// <summary>
        /// Never raised in this stub; Silverlight raises Exit when the application shuts down.
        /// </summary>
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public UIElement RootVisual { get; set; }

        public Application()
        {
            Current = this;
        }

        /// <summary>Host side: opens the page at documentUri and raises Startup, as the plug-in does for its entry point.</summary>
        public void Start(Uri documentUri)
        {
            HtmlPage.Open(documentUri);
            if (Startup != null) Startup(this, new StartupEventArgs());
        }

        internal static void RaiseUnhandledException(Exception e)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(e);
            if (Current != null && Current.UnhandledException != null) Current.UnhandledException(Current, args);
            if (!args.Handled) Console.Error.WriteLine(e);
        }

        /// <summary>Reads the embedded .xaml that resourceLocator (/Assembly;component/Path) names and builds its elements.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            using (Stream xaml = component.GetType().Assembly.GetManifestResourceStream(parts[0] + "." + parts[1].Replace('/', '.')))
            {
                Build(component, XElement.Load(xaml), component as FrameworkElement);
            }
        }

        private static void Build(object parent, XElement xaml, FrameworkElement scope)
        {
            foreach (XElement child in xaml.Elements())
            {
                if (child.Name.LocalName.Contains('.')) continue;
                // Only creates the elements and records x:Name; every other attribute is ignored,
                // so sizes and texts set in the XAML stay unset, unlike Silverlight's
                // LoadComponent, which applies them.
                UIElement element = (UIElement)Activator.CreateInstance(typeof(Canvas).Assembly.GetType("System.Windows.Controls." + child.Name.LocalName, true));
                string name = (string)child.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml"));
                if (name != null) scope.Names[name] = element;
                if (parent is UserControl) ((UserControl)parent).Content = element;
                else ((Canvas)parent).Children.Add(element);
                Build(element, child, scope);
            }
        }
    }

    public class Deployment
    {
        public static readonly Deployment Current = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exceptionObject)
        {
            ExceptionObject = exceptionObject;
        }

        public Exception ExceptionObject { get; private set; }

        public bool Handled { get; set; }
    }

    public class SizeChangedEventArgs : EventArgs
    {
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class UIElement
    {
        internal static bool UserInitiated;

        public event MouseButtonEventHandler MouseLeftButtonUp;

        /// <summary>Host side: a user's click; a file dialog may open while it is handled.</summary>
        public void RaiseMouseLeftButtonUp()
        {
            UserInitiated = true;
            try
            {
                if (MouseLeftButtonUp != null) MouseLeftButtonUp(this, new MouseButtonEventArgs());
            }
            finally
            {
                UserInitiated = false;
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public double Width { get; set; }
        public double Height { get; set; }
        public Cursor Cursor { get; set; }

        /// <summary>
        /// Never raised in this stub, since nothing is laid out; Silverlight raises SizeChanged
        /// when an element's actual size changes.
        /// </summary>
        public event SizeChangedEventHandler SizeChanged;

        public object FindName(string name)
        {
            object element;
            Names.TryGetValue(name, out element);
            return element;
        }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public static class MessageBox
    {
        /// <summary>
        /// Writes to the console and returns nothing, unlike Silverlight's MessageBox.Show, which
        /// shows a modal box and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}

namespace System.Windows.Ink
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of it.</summary>
    public class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of it.</summary>
    public class Storyboard
    {
    }
}

namespace System.Windows.Documents
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of it.</summary>
    public class Run
    {
    }
}
