// Plays the browser's part for the plug-in: dotnet run --project example -- <page address> <page script>
// Each console line is a user's "click" on the button or a line of page script.
using System;
using System.IO;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Threading;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dispatcher ui = Deployment.Current.Dispatcher;
            ui.Invoke(delegate() { new Silverlight.App().Start(new Uri(args[0])); });
            ui.Invoke(delegate() { RunScript(File.ReadAllText(args[1])); });
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "click") ui.Invoke(Application.Current.RootVisual.RaiseMouseLeftButtonUp);
                else ui.Invoke(delegate() { RunScript(line); });
            }
        }

        private static void RunScript(string code)
        {
            try
            {
                HtmlPage.Window.Eval(code);
            }
            catch (Exception)
            {
                // Eval has written the error to the console, as a browser does.
            }
        }
    }
}
