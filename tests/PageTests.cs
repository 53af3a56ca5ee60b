/*
 * Checks the plug-in's page side without any upload. It covers startup and registration of the
 * uploader, the button setters, and the click's path through verify, dialog and select. It also
 * covers the dialog filter, a browse call outside a click, and how an unhandled exception reaches
 * page script. Each test opens a fresh App, drives it through Js and Click, and reads the results
 * from the scope arrays, the element tree or the captured console.
 */
using System.IO;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Silverlight;
using Xunit;

namespace Tests
{
    public class PageTests : Host
    {
        [Fact]
        public void StartShowsThePageAndRegistersTheUploader()
        {
            Page page = Open();
            Assert.Same(page, Application.Current.RootVisual);
            // Comparing inside the script gives a bool, so the assertion does not depend on how a
            // script number is converted.
            Assert.Equal(true, Js("plugin.Content.uploader.GetItemCount() == 0"));
        }

        [Fact]
        public void ButtonCallsSetTheButton()
        {
            Page page = Open("http://127.0.0.1/site/page.html");
            Js("uploader.SetButtonRect(100, 30); uploader.SetButtonText('Upload'); uploader.SetButtonImage('img/button.png')");
            TextBlock text = (TextBlock)page.FindName("Text1");
            Image image = (Image)page.FindName("Image1");
            // Image and text both take the 100 by 30 rect; at height 30 the text gets a top
            // padding of 7, which falls to 0 at height 10 below.
            Assert.Equal(new[] { 100.0, 30, 100, 30, 7 }, new[] { image.Width, image.Height, text.Width, text.Height, text.Padding.Top });
            Assert.Equal("Upload", text.Text);
            // The relative image path resolves against the page address and keeps its /site/
            // folder.
            Assert.Equal("http://127.0.0.1/site/img/button.png", ((BitmapImage)image.Source).UriSource.ToString());
            Js("uploader.SetButtonRect(100, 10)");
            Assert.Equal(0, text.Padding.Top);
            Js("uploader.SetCursor('Hand')");
            Assert.Same(Cursors.Hand, page.Cursor);
            Js("uploader.SetCursor('pointer')");
            // A name that matches none of the Cursors fields falls back to Arrow.
            Assert.Same(Cursors.Arrow, page.Cursor);
        }

        [Fact]
        public void ClickListsTheChosenFiles()
        {
            string first = NewFile("a.txt", 10), second = NewFile("b.txt", 20);
            Open();
            Js("uploader.SetMultipleMode(true)");
            Click(first + ";" + second);
            Assert.Equal("OK", Js("scope.selects.join()"));
            Assert.Equal(true, Js("uploader.GetItemCount() == 2"));
            // Index 1 is the second chosen file, b.txt, 20 bytes long.
            Assert.Matches("^[0-9a-f-]{36}\\|20\\|b.txt$", (string)Js("uploader.GetItemInfo(1)"));
        }

        [Fact]
        public void ClickWithoutVerifyOpensNoDialog()
        {
            Open();
            Js("scope.verify = false");
            Click(NewFile("a.txt", 10));
            // With verify false, OnVerify is never called, so the dialog never prints its prompt
            // and no select arrives.
            Assert.DoesNotContain("Open file dialog", Output);
            Assert.Equal("", Js("scope.selects.join()"));
        }

        [Fact]
        public void ClickWithoutVerifyInThePageStillOpensTheDialog()
        {
            Open();
            Js("delete scope.OnSilverlightVerify");
            Click(NewFile("a.txt", 10));
            // A missing verify callback is reported on the console, and the dialog opens anyway.
            Assert.Contains("Failed to call javascript OnSilverlightVerify", Output);
            Assert.Equal("OK", Js("scope.selects.join()"));
        }

        [Fact]
        public void CancelledOrMissingChoiceSelectsNothing()
        {
            Open();
            Click("");
            Click(Path.Combine(Folder, "missing.txt"));
            // An empty line cancels the dialog, and a path to no file also ends in select false;
            // neither adds an item.
            Assert.Equal("false,false", Js("scope.selects.join()"));
            Assert.Equal(true, Js("uploader.GetItemCount() == 0"));
        }

        [Fact]
        public void ExtensionsBecomeTheDialogFilter()
        {
            Open();
            Js("uploader.SetExtensions('jpg,png')");
            Click("");
            // 'jpg,png' becomes a filter whose description and pattern are both *.jpg;*.png.
            Assert.Contains("(filter: *.jpg;*.png|*.jpg;*.png)", Output);
        }

        [Fact]
        public void BrowseOutsideAClickFails()
        {
            Open();
            Assert.Equal(false, Js("uploader.Browse()"));
            // Outside a click the dialog throws; Browse returns false and keeps the exception's
            // message.
            Assert.Equal("Dialogs must be user-initiated.", Js("uploader.BrowseExceptionMessage"));
        }

        [Fact]
        public void UnhandledExceptionIsThrownInThePage()
        {
            Open();
            // The throw runs on the dispatcher thread and goes to Application.UnhandledException.
            // The two empty Invoke calls let queued work run before the check, including any call
            // the handler queues in turn.
            Deployment.Current.Dispatcher.BeginInvoke(delegate() { throw new IOException("disk gone"); });
            UI.Invoke(delegate() { });
            UI.Invoke(delegate() { });
            Assert.Contains("Uncaught error: Unhandled Error in Silverlight 2 Application disk gone", Error.ToString());
        }
    }
}
