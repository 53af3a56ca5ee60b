/*
 * Sets up each test and drives the plug-in the way the example host does, with every call into it
 * made on the one dispatcher thread. Each test gets its own console capture, a temporary folder
 * and a free loopback port. The page address is built on that port, and the upload server started
 * by Serve listens on it and stores under the same folder. PageScript sets up a scope object whose
 * callbacks push selects and events into arrays, and tests read those arrays back through Js. Test
 * parallelization is off because the console, Application.Current and the dispatcher are shared by
 * the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Threading;
using Silverlight;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Plays the host as the example does: App started on the UI thread, page script, clicks and the dialog's console line.</summary>
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// Invoke on this dispatcher blocks the test thread until the call has run on the UI
        /// thread, so state read right after it is current.
        /// </summary>
        protected static readonly Dispatcher UI = Deployment.Current.Dispatcher;

        /// <summary>
        /// verify starts true so OnSilverlightVerify answers OnVerify(true) and a click goes on to
        /// the dialog; tests turn it off or delete the function to reach the other paths, and
        /// onevent lets a test act on an event the moment it is recorded.
        /// </summary>
        protected const string PageScript = @"
            var uploader = plugin.Content.uploader;
            uploader.SetScopeName('scope');
            window.scope = {
                verify: true, selects: [], events: [],
                OnSilverlightVerify: function () { if (this.verify) uploader.OnVerify(true); },
                OnSilverlightSelect: function (result) { this.selects.push(result); },
                OnSilverlightEvent: function (guid, evt, info1, info2) {
                    this.events.push([evt, info1, info2].join(' '));
                    if (this.onevent) this.onevent(evt, info1);
                }
            };";

        private readonly StringWriter Out = new StringWriter();
        protected readonly StringWriter Error = new StringWriter();
        protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        protected readonly int Port;

        /// <summary>The console so far, read under the lock that Console.Out's writers (the server thread too) take.</summary>
        protected string Output
        {
            get { lock (Console.Out) return Out.ToString(); }
        }

        protected Host()
        {
            Console.SetOut(Out);
            Console.SetError(Error);
            // Port 0 makes the system pick a free port, which is read and released so the page
            // address and the upload server can both use it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }

        public void Dispose()
        {
            // Recursive, so the chosen files under in and the server's files under up go with the
            // folder.
            Directory.Delete(Folder, true);
        }

        protected Page Open(string address = null)
        {
            Page page = null;
            UI.Invoke(delegate()
            {
                App app = new App();
                // By default the page sits at the server root, so relative upload addresses such
                // as upload?id=1 reach the server started by Serve.
                app.Start(new Uri(address ?? "http://127.0.0.1:" + Port + "/"));
                HtmlPage.Window.Eval(PageScript);
                page = (Page)app.RootVisual;
            });
            return page;
        }

        protected static object Js(string code)
        {
            object result = null;
            UI.Invoke(delegate() { result = HtmlPage.Window.Eval(code); });
            return result;
        }

        /// <summary>A user's click, the dialog answered with dialogLine; returns when the page has had the select.</summary>
        protected static void Click(string dialogLine)
        {
            // ShowDialog reads its line during the click, so the answer has to be in place before
            // the click is raised.
            Console.SetIn(new StringReader(dialogLine + "\n"));
            UI.Invoke(Application.Current.RootVisual.RaiseMouseLeftButtonUp);
            // This empty call is queued behind anything the click queued with BeginInvoke, so it
            // only returns once that has run.
            UI.Invoke(delegate() { });
        }

        protected string NewFile(string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the bytes repeatable, so two files of the same length
            // have the same contents.
            new Random(length).NextBytes(data);
            string path = Path.Combine(Folder, "in", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        protected UploadServer.Server Serve(long maxBytes = long.MaxValue)
        {
            UploadServer.Server server = new UploadServer.Server(Port, Path.Combine(Folder, "up"), maxBytes);
            server.Start();
            return server;
        }

        /// <summary>Chooses the file and uploads the first item to url; returns its guid.</summary>
        protected static string Upload(string path, string url = "upload?id=1")
        {
            Click(path);
            // Item info has the form guid|size|name, so the first field is the guid.
            string guid = ((string)Js("uploader.GetItemInfo(0)")).Split('|')[0];
            Js("uploader.Upload('" + guid + "', '" + url + "')");
            return guid;
        }

        /// <summary>The page's events ("evt info1 info2"), once one of them starts with last.</summary>
        protected static string[] EventsUntil(string last)
        {
            // 1200 tries 50 ms apart allow about a minute before the timeout.
            for (int i = 0; i < 1200; i++)
            {
                string[] events = ((string)Js("scope.events.join('\\n')")).Split('\n');
                if (events.Any(evt => evt.StartsWith(last))) return events;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + last + " event");
        }

        protected string[] ServerLines(string key)
        {
            // The server starts each line with the upload key and a space, as in "id=1 Part
            // 1048576"; Trim drops a '\r' left over from Windows line ends.
            return Output.Split('\n').Where(line => line.StartsWith(key + " ")).Select(line => line.Trim()).ToArray();
        }
    }
}
