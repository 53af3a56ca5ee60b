/*
 * Keeps a list of files picked through an open-file dialog and exposes it to page script. Script
 * sets the button's size, image, text and cursor, the dialog filter and a scope name. A click on
 * the page asks script to verify before the dialog opens. Results go back to script by evaluating
 * functions on window followed by that scope name. Each picked file becomes a FileItem whose Guid
 * script uses to start, retry or cancel its upload, and Upload moves an item out of the pending
 * list into the current slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.IO;

namespace Silverlight
{
    /// <summary>
    /// Marking the type scriptable makes its public members, OnVerify included, callable from
    /// script once App registers the instance.
    /// </summary>
    [ScriptableType]
    public class Uploader
    {
        /// <summary>
        /// Name of the script object whose OnSilverlightSelect and OnSilverlightVerify functions
        /// are evaluated; it is pasted into the script text as is, so SetScopeName must be called
        /// before any click or Browse.
        /// </summary>
        internal string _scopename;

        private Page _page;

        /// <summary>
        /// Last exception caught in Browse, read back through BrowseExceptionMessage.
        /// </summary>
        private Exception _browseError = null;

        private bool _autoxhttp = false;
        private bool _multiple = false;
        private string _filter = null;

        /// <summary>
        /// Files picked but not yet handed to Upload, in selection order; GetItemInfo and
        /// GetItemCount read this list.
        /// </summary>
        List<FileItem> _items = new List<FileItem>();
        /// <summary>
        /// Item whose upload was started last; Retry and Cancel act on it.
        /// </summary>
        FileItem _current = null;

        /// <summary>
        /// Written only by OnVerify, which script is expected to call while HandleUIClick's script
        /// call runs.
        /// </summary>
        private bool _verifyok = false;

        public Uploader(Page page)
        {
            _page = page;
        }

#region script call

        [ScriptableMember]
        public void SetButtonRect(int width, int height)
        {
            _page.SetRect(width, height);
        }

        [ScriptableMember]
        public void SetButtonImage(string url)
        {
            _page.SetImage(url);
        }

        [ScriptableMember]
        public void SetButtonText(string txt)
        {
            _page.SetText(txt);
        }

        [ScriptableMember]
        public void SetCursor(string cursor)
        {
            // Null counts as empty and matching ignores case, so "Hand" and "HAND" both give the
            // hand cursor; unknown names fall back to the arrow.
            if (cursor == null) cursor = "";
            cursor = cursor.ToLower();
            switch (cursor) {
            case "default":
            case "arrow":
                _page.Cursor = Cursors.Arrow;
                break;
            case "eraser":
                _page.Cursor = Cursors.Eraser;
                break;
            case "hand":
                _page.Cursor = Cursors.Hand;
                break;
            case "ibeam":
                _page.Cursor = Cursors.IBeam;
                break;
            case "none":
                _page.Cursor = Cursors.None;
                break;
            case "sizens":
                _page.Cursor = Cursors.SizeNS;
                break;
            case "sizewe":
                _page.Cursor = Cursors.SizeWE;
                break;
            case "stylus":
                _page.Cursor = Cursors.Stylus;
                break;
            case "wait":
                _page.Cursor = Cursors.Wait;
                break;
            default:
                _page.Cursor = Cursors.Arrow;
                break;
            }
        }

        [ScriptableMember]
        public bool AutoUseXhttp
        {
            get
            {
                return _autoxhttp;
            }
            set
            {
                _autoxhttp = value;
            }
        }

        [ScriptableMember]
        public void SetScopeName(string scopename)
        {
            _scopename = scopename;
        }

        [ScriptableMember]
        public void SetMultipleMode(bool multiple)
        {
            _multiple = multiple;
        }

        [ScriptableMember]
        public void SetDialogFilter(string filter)
        {
            _filter = filter;
        }

        [ScriptableMember]
        public void SetExtensions(string extstr)
        {
            // Null or empty clears the filter, so Browse leaves the dialog's filter unset.
            if (string.IsNullOrEmpty(extstr))
            {
                _filter = null;
            }
            else
            {
                // The description and the pattern parts of the filter are the same text: "jpg,png"
                // becomes "*.jpg;*.png|*.jpg;*.png".
                string[] exts = extstr.Split(',');
                for (int i = 0; i < exts.Length; i++) exts[i] = "*." + exts[i];
                _filter = string.Join(";", exts);
                _filter = _filter + "|" + _filter;
            }
        }

        [ScriptableMember]
        public string BrowseExceptionMessage
        {
            get
            {
                if (_browseError == null) return null;
                return _browseError.Message;
            }
        }

        [ScriptableMember]
        public bool Browse()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = _multiple;

            if (!string.IsNullOrEmpty(_filter)) dialog.Filter = _filter;

            bool? res = false;

            try
            {
                res = dialog.ShowDialog();
                // A cancelled dialog reports false to script but still returns true; Browse
                // returns false only on an exception or when no file was added.
                if (res == null || res == false)
                {
                    // Script callbacks are posted to the dispatcher, so they run after Browse has
                    // returned to its caller.
                    HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                    {
                        HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                    });
                    return true;
                }
            }
            catch (Exception e)
            {
                // An exception from showing the dialog is kept for BrowseExceptionMessage, and
                // script is told nothing was selected.
                _browseError = e;

                HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                {
                    HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                });
                return false;
            }

            // Files that no longer exist are skipped. If reading any file throws, the items added
            // in this call are removed again: with 2 items before, a 3rd added and a 4th failing,
            // RemoveRange(2, 1) restores the list.
            int oldCount = _items.Count;
            try
            {
                if (_multiple)
                {
                    foreach (FileInfo file in dialog.Files)
                    {
                        if (file.Exists)
                        {
                            FileItem item = new FileItem(this, file);
                            _items.Add(item);
                        }
                    }
                }
                else
                {
                    if (dialog.File.Exists)
                    {
                        FileItem item = new FileItem(this, dialog.File);
                        _items.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                if (_items.Count > oldCount)
                {
                    _items.RemoveRange(oldCount, _items.Count - oldCount);
                }
                _browseError = e;

                HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                {
                    HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
                });
                return false;
            }

            // Script gets 'OK' only when at least one file was added in this call.
            if (_items.Count > oldCount)
            {
                HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
                {
                    HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect('OK')");
                });
                return true;
            }
            HtmlPage.Plugin.Dispatcher.BeginInvoke(delegate()
            {
                HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightSelect(false)");
            });
            return false;
        }

        [ScriptableMember]
        public void Upload(string guidstr, string url)
        {
            // A string that is not a Guid makes this constructor throw, while an unknown Guid
            // changes nothing; the loop breaks right after removing, so the enumeration doesn't
            // continue over the modified list.
            Guid guid = new Guid(guidstr);
            foreach (FileItem item in _items)
            {
                if (item.guid == guid)
                {
                    _items.Remove(item);
                    item.Upload(url);
                    _current = item;
                    break;
                }
            }
        }

        [ScriptableMember]
        public void Retry()
        {
            // Does nothing when no upload has been started or the current one was cancelled.
            if (_current == null) return;
            _current.Retry();
        }

        [ScriptableMember]
        public void Cancel(string guidstr)
        {
            Guid guid = new Guid(guidstr);
            if (_current != null && _current.guid == guid)
            {
                // A local copy is captured because _current is cleared before the posted Dispose
                // runs.
                FileItem cur = _current;
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(
                    delegate() { cur.Dispose(); }
                );
                _current = null;
            }
            // The Guid is also removed from the pending list, so a file can be cancelled before
            // its upload starts.
            foreach (FileItem item in _items)
            {
                if (item.guid == guid)
                {
                    _items.Remove(item);
                    break;
                }
            }
        }

        [ScriptableMember]
        public string GetItemInfo(int index)
        {
            // Returns "guid|length|name" with the length in bytes, for example ending in
            // "|2048|photo.jpg", or null out of range; indices shift down as Upload and Cancel
            // remove items.
            if (index < 0 || index >= _items.Count) return null;
            FileItem item = _items[index];
            return item.guid + "|" + item.info.Length + "|" + item.info.Name;
        }

        [ScriptableMember]
        public int GetItemCount()
        {
            return _items.Count;
        }
#endregion

#region internal handler

        internal void HandleUIClick(MouseButtonEventArgs e)
        {
            // Reset first so an earlier approval can't let this click through.
            _verifyok = false;

            try
            {
                // Script approves the click by calling OnVerify(true) while this Eval runs,
                // because the flag is read right after the call returns.
                HtmlPage.Window.Eval("window." + _scopename + ".OnSilverlightVerify()");
            }
            catch (Exception err)
            {
                // If the verify function can't be called, the user is shown the error and the
                // dialog opens anyway.
                MessageBox.Show("Failed to call javascript OnSilverlightVerify," + err.Message);
                Browse();
                return;
            }

            if (_verifyok == false) return;

            Browse();
        }

        /// <summary>
        /// Script calls this during HandleUIClick's verification to allow or block the dialog.
        /// </summary>
        public void OnVerify(bool isok)
        {
            _verifyok = isok;
        }

#endregion

    }
}
