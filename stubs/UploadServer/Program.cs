// Stands in for the page's upload handler, which is not part of the project: a small working server for the
// protocol that FileItem writes. dotnet run --project stubs/UploadServer -- <port> <folder> [<max bytes>]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UploadServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly long _maxBytes;

        public Server(int port, string folder, long maxBytes)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _folder = folder;
            _maxBytes = maxBytes;
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? long.Parse(args[2]) : long.MaxValue);
            server.Start();
            Console.WriteLine("Upload server on http://127.0.0.1:" + args[0] + "/, storing in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        try
                        {
                            Handle(context);
                        }
                        catch (Exception e) when (e is IOException || e is HttpListenerException)
                        {
                            // The client dropped the request, as FileItem does when an upload is cancelled.
                            Console.WriteLine(e.Message);
                        }
                    }
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    // Stop has closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // The upload is keyed by its query, less what FileItem adds to each request.
            string key = string.Join("&", request.Url.Query.TrimStart('?').Split('&')
                .Where(arg => !arg.StartsWith("_NoCache=") && !arg.StartsWith("_GetAddonInfo=")));
            string store = Path.Combine(_folder, Uri.EscapeDataString(key) + ".part");
            string partial = request.Headers["GartaTra.AjaxUploader.Partial"];
            byte[] body;
            using (MemoryStream copy = new MemoryStream())
            {
                request.InputStream.CopyTo(copy);
                body = copy.ToArray();
            }
            long stored = File.Exists(store) ? new FileInfo(store).Length : 0;
            string reply;
            if (request.Url.Query.Contains("_GetAddonInfo=size"))
            {
                reply = stored.ToString();
                Console.WriteLine(key + " size? " + stored);
            }
            else
            {
                // The first form part: its header names the file, its data is the next PartialSize bytes.
                int start = body.AsSpan().IndexOf("\r\n\r\n"u8) + 4;
                int size = int.Parse(request.Headers["GartaTra.AjaxUploader.PartialSize"]);
                string name = Path.GetFileName(Regex.Match(Encoding.UTF8.GetString(body, 0, start), "filename=\"C:\\\\(.*)\"").Groups[1].Value);
                Console.WriteLine(key + " " + (partial ?? "whole") + " " + size);
                bool appending = partial == "Part" || partial == "Last";
                if (appending && !File.Exists(store)) reply = "Error: nothing is stored for " + key;
                else if ((appending ? stored : 0) + size > _maxBytes) reply = "Error: the upload passes " + _maxBytes + " bytes";
                else
                {
                    using (FileStream file = new FileStream(store, appending ? FileMode.Append : FileMode.Create))
                    {
                        file.Write(body, start, size);
                    }
                    if (partial == null || partial == "Last")
                    {
                        string saved = Path.Combine(_folder, name);
                        File.Move(store, saved, true);
                        reply = "Saved " + name + " " + new FileInfo(saved).Length;
                    }
                    else
                    {
                        reply = "OK " + new FileInfo(store).Length;
                    }
                }
            }
            byte[] text = Encoding.UTF8.GetBytes(reply);
            context.Response.KeepAlive = false;
            context.Response.OutputStream.Write(text, 0, text.Length);
            context.Response.Close();
        }
    }
}
