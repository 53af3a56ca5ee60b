/*
 * Uploads one local file to a URL as a series of multipart POST requests, each carrying one chunk
 * of the file. Upload resolves the address, builds the multipart prefix and suffix, opens the file
 * and starts SendNextPart. Each part then passes through _OnGetRequestStream, which writes the
 * body, and _OnGetResponse, which either sends the next part, finishes, or reports failure. The
 * members share sendlen, currlen, filelen and the open file stream, and every async step checks
 * isdisposed so that Dispose halts the chain. Outcomes reach the page script through FireEvent,
 * and Retry resumes from a byte count that the server returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Browser;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Security;
using System.Text.RegularExpressions;

namespace Silverlight
{
	public class FileItem
	{
		/// <summary>
		/// Passed first in every event call, so the page script can tell which item an event
		/// belongs to.
		/// </summary>
		public Guid guid = Guid.NewGuid();
		public FileInfo info;
		Uploader uploader;
		HttpWebRequest req;
		HttpWebResponse res;
		Stream reqstream;
		FileStream stream;
		byte[] prefix;
		byte[] suffix;
		DateTime dtstart;
		string boundary;
		bool isdisposed = false;
		long filelen = 0;
		long sendlen = 0;
		int partlen = 0;
		int currlen = 0;
		byte[] buffer = new byte[256 * 1024];
		DateTime _lastreporttime = DateTime.MinValue;
		Uri uri;
		

		public FileItem(Uploader theuploader, FileInfo theinfo)
		{
			uploader = theuploader;
			info = theinfo;
		}
		

		/// <summary>
		/// Captures the SynchronizationContext of the thread doing the wrapping. On completion the
		/// callback is posted to that context, or to the dispatcher if there was none, so handlers
		/// run where HtmlPage and this object's state are used.
		/// </summary>
		static AsyncCallback WrapCallback(AsyncCallback callback)
		{
			SynchronizationContext context = SynchronizationContext.Current;
			return(delegate(IAsyncResult result)
			{
				if (context != null)
				{
					context.Post(delegate { callback(result); }, null);
				}
				else
				{
					Deployment.Current.Dispatcher.BeginInvoke(delegate { callback(result); });
				}
			});
		}
		

		public void Upload(string url)
		{	
			dtstart = DateTime.Now;
			// A relative url is resolved against the hosting page's address.
			uri = new Uri(HtmlPage.Document.DocumentUri, url);
			url = uri.ToString();
			// Backslashes, raw or percent-encoded in either case, are stripped from the query
			// only, so "?a=b%5Cc" becomes "?a=bc" while the path is kept as is.
			int querypos = url.IndexOf('?');
			if (querypos != -1)
			{
				string path = url.Substring(0, querypos);
				string query = url.Substring(querypos);
				query = query.Replace("\\", "");
				query = query.Replace("%5c", "");
				query = query.Replace("%5C", "");
				url = path + query;
			}
			
			uri = new Uri(url);
			
			// One random boundary serves every part of this upload and the Retry size query.
			boundary = "--------" + Guid.NewGuid().ToString();
			this.filelen = info.Length;
			StringBuilder sb;
			
			sb = new StringBuilder();
			sb.Append("--").Append(boundary).Append("\r\n");
			sb.Append("Content-Disposition: form-data; name=\"UploaderFile\"; filename=\"C:\\");
			sb.Append(info.Name).Append("\"").Append("\r\n");
			sb.Append("\r\n");
			prefix = Encoding.UTF8.GetBytes(sb.ToString());

			sb = new StringBuilder();
			// The suffix ends the file data and opens another boundary, where _OnGetRequestStream
			// appends the extra form fields.
			sb.Append("\r\n").Append("--").Append(boundary).Append("\r\n");
			suffix = Encoding.UTF8.GetBytes(sb.ToString());
			
			try
			{
				stream = info.OpenRead();
			}
			catch(Exception e)
			{
				// If the file cannot be opened, an "open" error is raised and no request is made.
				FireEvent("error", "open", e.Message);
				return;
			}
			ReportProgress();
			
			SendNextPart();
		}
		
		/// <summary>
		/// Dispose cancels any part in flight and sets isdisposed, which is then cleared so the
		/// callbacks of the resumed requests proceed.
		/// </summary>
		public void Retry()
		{
			Dispose();
			isdisposed = false;
			sendlen = 0;
	
			HttpWebRequest req;
			Uri reqUri;
			try
			{
				// The marker is appended with '&', which presumes that uri already carries a
				// query.
				reqUri = new Uri(uri.ToString()+"&_GetAddonInfo=size");
				req = (HttpWebRequest)WebRequest.Create(reqUri);
				req.Method = "POST";
				req.ContentType = "multipart/form-data; boundary=" + boundary;
				req.Headers["GartaTra.AjaxUploader.Silverlight"] = "1";
			
				req.BeginGetRequestStream(WrapCallback(delegate(IAsyncResult getreqar)
				{
					if(isdisposed) return;
					Stream reqstream;
					try
					{
						reqstream = req.EndGetRequestStream(getreqar);
						// The size query sends an empty body, so the stream is closed at once.
						reqstream.Close();
						req.BeginGetResponse(WrapCallback(delegate(IAsyncResult getresar)
						{
							if(isdisposed) return;
							HttpWebResponse res = null;
							try
							{
								res = (HttpWebResponse)req.EndGetResponse(getresar);
								
									using(StreamReader sr=new StreamReader(res.GetResponseStream()))
									{
										// The body must be a plain integer, otherwise long.Parse
										// throws and an "io" error is raised. The parsed value
										// becomes the resume offset.
										this.sendlen = long.Parse(sr.ReadToEnd());
									}
									res.Close();
							}
							catch(Exception e)
							{
								if (res != null) res.Close();
								FireEvent("error", "io", e.Message);
								return;
							}
							try
							{
								// Dispose closed the file, so it is reopened and positioned at the
								// server's byte count before sending resumes.
								stream = info.OpenRead();
								stream.Seek(this.sendlen, SeekOrigin.Begin);
							}
							catch(Exception e)
							{
								FireEvent("error", "open", e.Message);
								return;
							}
							ReportProgress();
							SendNextPart();
						}), null);
					}
					catch(Exception e)
					{
						FireEvent("error", "io", e.Message);
						return;
					}
				}), null);
			}
			catch(Exception e)
			{
				FireEvent("error", "io", e.Message);
			}
		}
		
		
		/// <summary>
		/// After data has gone out, the part size is the measured throughput (sendlen divided by
		/// the seconds since dtstart), doubled past 5 s and again past 10 s, then clamped to 64
		/// KB–3 MB. For example, 1 MB sent in 8 s gives 131072 B/s, doubled to 262144. Before any
		/// data has gone out, the size comes from the file length.
		/// </summary>
		int CalcPartLen()
		{
		    if (sendlen != 0)
		    {
		    	TimeSpan ts = DateTime.Now - dtstart;
				if (ts.TotalSeconds > 0)
				{
					double speed = sendlen / ts.TotalSeconds;
					if (ts.TotalSeconds > 5) speed = speed * 2;
					if (ts.TotalSeconds > 10) speed = speed * 2;
					
					if (speed > 3 * 1024 * 1024) return 3 * 1024 * 1024;
					if (speed < 64 * 1024) return 64 * 1024;
					return (int)speed;
				}
		    }
		    
			// For example, a 10 MB file starts with 256 KB parts, and files of 128 MB or more use
			// 1 MB parts.
			if (filelen < 1 * 1024 * 1024) return 64 * 1024;
			else if (filelen < 8 * 1024 * 1024) return 128 * 1024;
			else if (filelen < 32 * 1024 * 1024) return 256 * 1024;
			else if (filelen < 128 * 1024 * 1024) return 512 * 1024;
			else if (filelen < 256 * 1024 * 1024) return 1 * 1024 * 1024;
			else return 1 * 1024 * 1024;
		}
		
		
		void SendNextPart()
		{
			if (isdisposed) return;
			// Releases the previous part's request and response before a fresh POST is built. The
			// body is written later in _OnGetRequestStream.
			DisposePart();
			partlen = CalcPartLen();
			Uri reqUri;
			try
			{
				// The tick count gives each part request a distinct URL.
				reqUri = new Uri(uri.ToString() + "&_NoCache=" + DateTime.Now.Ticks.ToString());
				req = (HttpWebRequest)WebRequest.Create(reqUri);
				req.Method = "POST";
				req.ContentType = "multipart/form-data; boundary=" + boundary;
				req.Headers["GartaTra.AjaxUploader.Silverlight"] = "1";
				// The part carries whichever is smaller, the remaining bytes or partlen. With
				// filelen 300 KB, sendlen 256 KB and partlen 256 KB, currlen is 44 KB.
				currlen = (int)Math.Min(filelen - sendlen, partlen);
				req.Headers["GartaTra.AjaxUploader.PartialSize"] = currlen.ToString();
				// A Partial header is sent only when the file needs more than one part or the
				// upload is resumed. Its value is Start for the first part, Part while bytes
				// remain after this one, and Last otherwise.
				if (filelen > partlen || sendlen > 0)
				{
					if (sendlen == 0)
					{
						req.Headers["GartaTra.AjaxUploader.Partial"] = "Start";
					}
					else if (filelen > sendlen + partlen)
					{
						req.Headers["GartaTra.AjaxUploader.Partial"] = "Part";
					}
					else
					{
						req.Headers["GartaTra.AjaxUploader.Partial"] = "Last";
					}
				}
				try
				{
					req.BeginGetRequestStream(WrapCallback(_OnGetRequestStream), null);
				}
				catch
				{
					// A throw after Dispose has aborted the request is dropped. Any other throw
					// reaches the outer catch, which disposes and reports.
					if (isdisposed) return;
					throw;
				}
			}
			catch(Exception e)
			{
				Dispose();
				FireEvent("error", "io", "Unable to create web request." + e.ToString());
			}
		}
		
		
		/// <summary>
		/// Reads the next bytes of the file (up to partlen, or fewer if less remains) into buffer
		/// and discards them. Read errors or an early end simply stop the loop, and the finally
		/// block always restores the file position, so the next part reads from where it should.
		/// </summary>
		void MakeDiskCache()
		{
			long startpos = stream.Position;
			try
			{
				int readcount = (int)Math.Min(filelen - sendlen, partlen);
				int count = 0;

				while(count < readcount)
				{
					int readlen;
					try
					{
						readlen = stream.Read(buffer, 0, Math.Min(readcount - count, buffer.Length));
					}
					catch(Exception)
					{
						return;
					}
					if (readlen == 0)
					{
						return;
					}
					count += readlen;
				}
			}
			finally
			{
				stream.Seek(startpos, SeekOrigin.Begin);
			}
		}
		/// <summary>
		/// Writes the prefix, exactly currlen file bytes and the suffix, then the extra form
		/// fields, and then closes the stream and asks for the response.
		/// </summary>
		private void _OnGetRequestStream(IAsyncResult ar)
		{
			try
			{
				reqstream = req.EndGetRequestStream(ar);
			}
			catch(Exception e)
			{
				// With AutoUseXhttp set, the failure is handed to the page script as an "xhttp"
				// event instead of an error.
				if (uploader.AutoUseXhttp)
				{
					ChangeToXhttp();
					return;
				}
				else
				{
					Dispose();
					FireEvent("error", "io", "Unable to open request stream." + e.ToString());
					return;
				}
			}
			
			if (isdisposed) return;
			
			// Kept so that a write failure can roll sendlen back to where this part began.
			long partstart = sendlen;
			try
			{
				reqstream.Write(prefix, 0, prefix.Length);

				int count = 0;
				while(count < currlen)
				{
					if(isdisposed) return;
					int readlen;
					try
					{
						readlen = stream.Read(buffer, 0, Math.Min(currlen-count, buffer.Length));
					}
					catch(Exception)
					{
						Dispose();
						FireEvent("error", "io", "Unable to read file data.");
						return;
					}
					// Read returning 0 before currlen bytes means the file is shorter than
					// filelen. The message carries filelen, sendlen and currlen.
					if (readlen == 0)
					{
						Dispose();
						FireEvent("error", "io", "File end." + filelen + ":" + sendlen + ":" + currlen);
						return;
					}
					count += readlen;
					reqstream.Write(buffer, 0, readlen);
				}
				
				// sendlen moves forward before the server answers; every path below that switches
				// to Xhttp takes it back to the part's start, so the part counts as unsent.
				sendlen += currlen;
				
				reqstream.Write(suffix, 0, suffix.Length);
				
				// Each header with the custom prefix (the marker, PartialSize and any Partial) is
				// repeated as a form field ended by the boundary, so those values also travel in
				// the body.
				foreach(string name in req.Headers.AllKeys)
				{
					if (name.StartsWith("GartaTra."))
					{
						StringBuilder sb;
						sb = new StringBuilder();
						sb.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"").Append("\r\n");
						sb.Append("\r\n");
						sb.Append(req.Headers[name]);
						sb.Append("\r\n");
						sb.Append("--").Append(boundary).Append("\r\n");
						byte[] buffer = Encoding.UTF8.GetBytes(sb.ToString());
						reqstream.Write(buffer, 0, buffer.Length);
					}
				}
				
				reqstream.Close();
			}
			catch(Exception e)
			{
				if (uploader.AutoUseXhttp)
				{
					sendlen = partstart;
					ChangeToXhttp();
					return;
				}
				else
				{
					Dispose();
					FireEvent("error", "io", "Unable to write request stream." + e.ToString());
					return;
				}
			}
			
			try
			{
				req.BeginGetResponse(WrapCallback(_OnGetResponse), null);
			}
			catch
			{
				if (isdisposed) return;
				throw;
			}
			// The read-ahead runs while the response is pending. sendlen has already advanced, so
			// it touches the next part's bytes.
			MakeDiskCache();
		}
		/// <summary>
		/// On success the whole body is read as UTF-8. A body starting with "Error:" counts as
		/// failure. Otherwise the part is accepted, and the next part is sent while sendlen &lt;
		/// filelen, or a final "response" event is raised.
		/// </summary>
		private void _OnGetResponse(IAsyncResult ar)
		{
			try
			{
				res = (HttpWebResponse)req.EndGetResponse(ar);
			}
			catch(WebException ewe)
			{
				if (isdisposed) return;
				string errmsg = ewe.Message;
				// Any error body the server sent is appended to the message. Failures while
				// reading it are ignored.
				if (ewe.Response != null)
				{
					try
					{
						Stream st = ewe.Response.GetResponseStream();
						using(st)
						{
							using(StreamReader sr = new StreamReader(st, Encoding.UTF8, true))
							{
								errmsg += sr.ReadToEnd();
							}
						}
					}
					catch{}
				}
				
				if (uploader.AutoUseXhttp)
				{
					try
					{
						// Undoes the advance made in _OnGetRequestStream, so the event reports the
						// start of the rejected part. If switching throws, both messages are
						// reported together.
						sendlen -= currlen;
						ChangeToXhttp();
					}
					catch(Exception exchttp)
					{
						Dispose();
						FireEvent("error", "io", "Unable change to Xhttp mode :" + exchttp.Message + "\r\nWebException : " + ewe.Status + "," + errmsg);
					}
					return;
				}
				Dispose();
				FireEvent("error", "io", "WebException : " + ewe.Status + "," + errmsg);
				return;
			}
			catch(Exception e)
			{
				if (isdisposed) return;
				
				if (uploader.AutoUseXhttp)
				{
					sendlen -= currlen;
					ChangeToXhttp();
					return;
				}
				Dispose();
				FireEvent("error", "io", "Unable to get web http response! " + e.ToString());
				return;
			}

			if (isdisposed) return;
					
			string result;
			try
			{
				using (Stream stream = res.GetResponseStream())
				{
					using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
					{
						result = reader.ReadToEnd();
					}
				}
			}
			catch(Exception e)
			{
				if (uploader.AutoUseXhttp)
				{
					sendlen -= currlen;
					ChangeToXhttp();
					return;
				}
				Dispose();
				FireEvent("error", "io", "Unable to get web http response data." + e.ToString());
				return;
			}

			if (result.StartsWith("Error:"))
			{
				if (uploader.AutoUseXhttp)
				{
					sendlen -= currlen;
					ChangeToXhttp();
					return;
				}
				// Without Xhttp, the server's error text is delivered as a "response" event rather
				// than an "error" event.
				Dispose();
				FireEvent("response", result, "");
			}
			else if (sendlen < filelen)
			{
				ReportProgress();
				SendNextPart();
			}
			else
			{
				Dispose();
				FireEvent("response", result, "");
			}
		}
		
		/// <summary>
		/// Stops the upload and reports the offset of the first unacknowledged byte together with
		/// the total length.
		/// </summary>
		private void ChangeToXhttp()
		{
			Dispose();
			FireEvent("xhttp", sendlen.ToString(), filelen.ToString());
		}
		
		private void ReportProgress()
		{
			_lastreporttime = DateTime.Now;
			FireEvent("progress", sendlen.ToString(), filelen.ToString());
	
		}
		/// <summary>
		/// Each argument becomes a quoted, escaped JS literal, or null. The window object named by
		/// uploader._scopename then has OnSilverlightEvent evaluated on the dispatcher, with this
		/// item's guid passed first. When the URI contains showeventindocumenttitle=true, the same
		/// values are also written to the page title.
		/// </summary>
		void FireEvent(string evt, string info1, string info2)
		{
			evt = JSEncode(evt);
			info1 = JSEncode(info1);
			info2 = JSEncode(info2);
			Deployment.Current.Dispatcher.BeginInvoke(delegate()
			{
				HtmlPage.Window.Eval("window." + uploader._scopename + ".OnSilverlightEvent('"+guid+"'," + evt + "," + info1 + "," + info2 + ")");
				if ((uri!=null) && uri.ToString().Contains("showeventindocumenttitle=true"))
				{
					HtmlPage.Document.SetProperty("title", evt + ":" + info1 + ":" + info2);
				}
			});
		}
		
		/// <summary>
		/// Releases the request stream, the response and the request in that order, ignoring
		/// exceptions and nulling each one, so repeated calls do nothing more.
		/// </summary>
		void DisposePart()
		{
			if (this.reqstream != null)
			{
				try
				{
					this.reqstream.Dispose();	//httpwebrequest maybe pending.need dispose
				}
				catch
				{
				}
				this.reqstream = null;
			}
			if (this.res != null)
			{
				try {
					this.res.Close();
				}
				catch
				{
				}
				this.res = null;
			}
			if (req != null)
			{
				try {
					this.req.Abort();
				}
				catch
				{
				}
				req = null;
			}
		}
		public void Dispose()
		{
			// Set first, so that async callbacks arriving later return early.
			isdisposed = true;
			if (stream != null)
			{
				try {
					stream.Dispose();
				}
				catch
				{
				}
				stream = null;
			}
			DisposePart();
		}
		
		/// <summary>
		/// For example, "a'b" becomes 'a\x27b'.
		/// </summary>
		public static string JSEncode(string input)
		{
			if(input == null) return "null";
			return "'" + JSEncodeString(input) + "'";
		}
		static string JSEncodeString(string str)
		{
		    if(str == null) return "";
		    // Backslash, both quote kinds, CR, LF, <, > and & are each replaced, so a value cannot
		    // close the literal or open markup.
		    Regex regex = new Regex(@"\\|\""|\r|\n|\'|\<|\>|\&", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		    return regex.Replace(str, new MatchEvaluator(JSEncodeReplace));
		}
		
		/// <summary>
		/// The two hex digits come from the low byte of the char, which suffices because every
		/// matched char is ASCII. '\n' (10) becomes \x0A.
		/// </summary>
		static string JSEncodeReplace(Match m)
		{
		    string digits = "0123456789ABCDEF";
		    int ascii = m.Value[0];
		    int right = ascii & 0xF;
		    int left = (ascii & 0xF0) >> 4;
		    return @"\x" + digits[left]+digits[right];
		}
	}
}
