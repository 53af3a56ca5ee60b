/*
 * Holds the control's visuals, an image with a text overlay that SetRect sizes together, and loads
 * the image from a URL resolved against the hosting page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Net.Security;
using System.Windows.Browser;

namespace Silverlight
{
	public partial class Page : UserControl
	{
		public Page()
		{
			InitializeComponent();
		}

		
		/// <summary>
		/// Posts the callback to the context captured at wrap time, or to the dispatcher if there
		/// was none.
		/// </summary>
		static AsyncCallback WrapCallback(AsyncCallback callback)
		{
			SynchronizationContext context = SynchronizationContext.Current;
			return(delegate(IAsyncResult result)
			{
				if (context != null)
				{
					context.Post(delegate { callback(result); }, null);
					return;
				}
				else
				{
					Deployment.Current.Dispatcher.BeginInvoke(delegate { callback(result); });
				}
			});
		}
		
		
		public void SetRect(int width, int height)
		{
			Image1.Width = width;
			Image1.Height = height;
			Text1.Width = width;
			Text1.Height = height;
			// The top padding drops the text to about mid-height, so a height of 40 gives 12. It
			// is clamped to 0 for small heights.
			int top = height/2-8;
			if (top < 0) top = 0;
			Text1.Padding = new Thickness(0, top, 0, 0);
		}
		
		
		public void SetImage(string url)
		{
			Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);
			// A relative url is resolved against the page address.
			if (!uri.IsAbsoluteUri) uri = new Uri(HtmlPage.Document.DocumentUri, uri);
			Image1.Source = new BitmapImage(uri);
		}
		
		
		public void SetText(string text)
		{
			Text1.Text = text;
		}
	}
}
