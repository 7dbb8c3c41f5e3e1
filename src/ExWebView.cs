/*
 * WebView subclass whose constructor adds no behaviour of its own.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BelmeRen 
{
    public class ExWebView : WebView 
	{
		public ExWebView() 
		{
		}
	}
}
