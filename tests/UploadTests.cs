/*
 * Runs whole uploads against the server started by Serve. Each test checks what arrives on disk,
 * the server's console lines and the events the page records. Each test opens an App, chooses
 * files with Click and starts the upload from page script. It then polls with EventsUntil, because
 * the upload goes on after the call that starts it returns. Together the tests cover a file split
 * into Start, Part and Last requests, error replies, a missing server and a retry that resumes
 * from the size the server reports. They also cover cancelling, cleaning of the upload address,
 * and handing failed uploads to the page.
 */
using System.IO;
using System.Linq;
using System.Windows.Browser;
using Silverlight;
using Xunit;

namespace Tests
{
    public class UploadTests : Host
    {
        [Fact]
        public void UploadSendsTheFileInParts()
        {
            // At 7000000 bytes the file goes in several requests; the 100-byte file goes in one.
            string path = NewFile("big.bin", 7000000), small = NewFile("small.txt", 100);
            Serve();
            Open();
            Upload(path);
            string[] events = EventsUntil("response");
            // Each line reads "key kind size"; Distinct folds the many middle parts into one
            // "Part" and keeps their order.
            string[] parts = ServerLines("id=1").Select(line => line.Split(' ')[1]).Distinct().ToArray();
            Assert.Equal(new[] { "Start", "Part", "Last" }, parts);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Folder, "up", "big.bin")));
            // Every event before the final response reads "progress sent total"; an equal sorted,
            // de-duplicated copy proves sent strictly rises.
            int[] progress = events.SkipLast(1).Select(evt => int.Parse(evt.Split(' ')[1])).ToArray();
            Assert.Equal("progress 0 7000000", events[0]);
            Assert.Equal(progress.OrderBy(sent => sent).Distinct(), progress);
            // The trailing space is the empty info2 joined after a separator.
            Assert.Equal("response Saved big.bin 7000000 ", events.Last());

            Upload(small, "upload?id=2");
            EventsUntil("response Saved small.txt");
            // "whole" is what the server logs when no Partial header comes, so the small file went
            // in a single request.
            Assert.Equal(new[] { "id=2 whole 100" }, ServerLines("id=2"));
        }

        [Fact]
        public void ErrorReplyEndsTheUpload()
        {
            // With a limit of 100000 bytes, the 300000-byte file fails on its second request.
            Serve(100000);
            Open();
            Upload(NewFile("a.bin", 300000));
            string[] events = EventsUntil("response");
            Assert.Equal("response Error: the upload passes 100000 bytes ", events.Last());
            // The first request, 65536 bytes, fits under 100000; the second would take the stored
            // total past it, so the server replies with the error and nothing further is sent.
            Assert.Equal(2, ServerLines("id=1").Length);

            // A file past 4 GB is sent from its real length, not a truncated one.
            Open();
            string huge = NewFile("huge.bin", 0);
            // (4L << 30) + 100 = 4294967396 bytes, more than a 32-bit length can hold.
            using (FileStream file = File.OpenWrite(huge)) file.SetLength((4L << 30) + 100);
            Upload(huge, "upload?id=2");
            Assert.Equal(new[] { "progress 0 4294967396", "response Error: the upload passes 100000 bytes " }, EventsUntil("response"));
            // Its first request is 1048576 bytes, already past the 100000 limit, so this is the
            // only request.
            Assert.Equal(new[] { "id=2 Start 1048576" }, ServerLines("id=2"));
        }

        [Fact]
        public void NoServerGivesAnIoError()
        {
            Open();
            Upload(NewFile("a.bin", 100));
            // No server is listening on Port, so the connection itself fails.
            Assert.StartsWith("error io WebException : ", EventsUntil("error").Last());
        }

        [Fact]
        public void RetryGoesOnFromWhatTheServerHolds()
        {
            string path = NewFile("a.bin", 300000);
            UploadServer.Server server = Serve();
            Open();
            // Registering the server lets the event handler below stop it from page script.
            UI.Invoke(delegate() { HtmlPage.RegisterScriptableObject("server", server); });
            // The server stops at the first progress past 0, leaving only the first part stored.
            Js("scope.onevent = function (evt, sent) { if (evt == 'progress' && sent != '0') plugin.Content.server.Stop(); }");
            Upload(path);
            EventsUntil("error io");
            // A new server on the same port and folder finds the .part file the first one left.
            Serve();
            Js("scope.onevent = null; uploader.Retry()");
            EventsUntil("response");
            // Substring(5) drops "id=1 ". The first server stored 65536 bytes, and Retry asked for
            // that size. It then sent the remaining 300000 − 65536 = 234464 bytes as the last
            // part.
            Assert.Equal(new[] { "Start 65536", "size? 65536", "Last 234464" }, ServerLines("id=1").Select(line => line.Substring(5)));
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Folder, "up", "a.bin")));
        }

        [Fact]
        public void CancelStopsTheUploadAndDropsQueuedItems()
        {
            Serve();
            Open();
            Js("uploader.SetMultipleMode(true)");
            // Three items: a big file to cancel mid-upload, one to cancel while it waits and one
            // to upload.
            Click(string.Join(";", NewFile("big.bin", 7000000), NewFile("b.txt", 10), NewFile("c.txt", 20)));
            string[] guids = Enumerable.Range(0, 3).Select(i => ((string)Js("uploader.GetItemInfo(" + i + ")")).Split('|')[0]).ToArray();
            Js("scope.onevent = function (evt, sent) { if (evt == 'progress' && sent != '0') uploader.Cancel('" + guids[0] + "'); }");
            Js("uploader.Upload('" + guids[0] + "', 'upload?id=1')");
            EventsUntil("progress 131072");
            Js("uploader.Cancel('" + guids[1] + "')");
            // Both cancelled items are gone from the list, leaving only c.txt.
            Assert.Equal(true, Js("uploader.GetItemCount() == 1"));
            Js("uploader.Upload('" + guids[2] + "', 'upload?id=3')");
            string[] events = EventsUntil("response");
            // Only c.txt's upload gets a response.
            Assert.Equal(new[] { "response Saved c.txt 20 " }, events.Where(evt => evt.StartsWith("response")));
            // The cancelled upload never reached its Last request.
            Assert.DoesNotContain(ServerLines("id=1"), line => line.Contains("Last"));
        }

        [Fact]
        public void AddressIsCleanedAndEventsCanShowInTheTitle()
        {
            Serve();
            Open();
            // The C# literal becomes the script literal 'a\\b%5Cc%5cd', which the plug-in receives
            // as a\b%5Cc%5cd. The server sees id=abcd, so the plain backslash and both cases of
            // %5C were removed.
            Upload(NewFile("a.txt", 10), "upload?id=a\\\\b%5Cc%5cd&showeventindocumenttitle=true");
            EventsUntil("response");
            Assert.Equal(new[] { "id=abcd&showeventindocumenttitle=true whole 10" }, ServerLines("id=abcd&showeventindocumenttitle=true"));
            // The title is the event, info1 and info2, each passed through JSEncode and joined by
            // colons.
            string title = FileItem.JSEncode("response") + ":" + FileItem.JSEncode("Saved a.txt 10") + ":" + FileItem.JSEncode("");
            Assert.Equal(title, Js("document.title"));
        }

        [Fact]
        public void AutoUseXhttpHandsFailedUploadsToThePage()
        {
            Open();
            Js("uploader.AutoUseXhttp = true");
            Upload(NewFile("a.bin", 300000));
            // With no server, the failure is handed to the page as an xhttp event from byte 0
            // instead of an error.
            Assert.Equal(new[] { "progress 0 300000", "xhttp 0 300000" }, EventsUntil("xhttp"));

            Serve(100000);
            Open();
            Js("uploader.AutoUseXhttp = true");
            Upload(NewFile("a.bin", 300000));
            // Here the server refuses the second request, so the page takes over from the 65536
            // bytes already stored.
            Assert.Equal(new[] { "progress 0 300000", "progress 65536 300000", "xhttp 65536 300000" }, EventsUntil("xhttp"));
        }
    }
}
