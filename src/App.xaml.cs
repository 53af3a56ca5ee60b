/*
 * Hosts the uploader in the browser. On startup it shows a Page and registers an Uploader with
 * page script under the name "uploader". Left-button releases on the Page are forwarded to the
 * Uploader. When no debugger is attached, unhandled exceptions are turned into script errors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Threading;
using System.Diagnostics;

namespace Silverlight
{
    public partial class App : Application
    {
        private Uploader _uploader;

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Page mainpage = new Page();
            this.RootVisual = mainpage;

            mainpage.SizeChanged += new SizeChangedEventHandler(page_SizeChanged);
            mainpage.MouseLeftButtonUp += new MouseButtonEventHandler(page_MouseLeftButtonUp);

            _uploader = new Uploader(mainpage);
            // Page script reaches the uploader's scriptable members through this name, so script
            // calls only work after startup has run.
            HtmlPage.RegisterScriptableObject("uploader", _uploader);
        }

        private void page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void page_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each left-button release on the page starts the uploader's verify-then-browse
            // sequence.
            _uploader.HandleUIClick(e);
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                // Marking the exception handled keeps the application running, and the report is
                // posted to the dispatcher instead of running inside the handler.
                Deployment.Current.Dispatcher.BeginInvoke(delegate() { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any exception raised while building or evaluating the report is swallowed here.
            try
            {
                String errMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and line breaks become the two characters \n,
                // so the message stays inside the double-quoted script string built on the next
                // line.
                errMsg = errMsg.Replace('"', '\'').Replace(Environment.NewLine, @"\n");
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
