/*
 * Shows a bundled local HTML start page in a web view and turns link taps inside it into a
 * language choice. OnNavigating lets only the top page itself load and cancels every other
 * navigation. When there is no internet access it shows a localized alert and stays on the page.
 * Otherwise it looks for a language marker in the URL and calls the matching handler. Each handler
 * sets the same Service fields as Page_C010 and then swaps MainPage to Page_G010. Any exception
 * inside OnNavigating is caught, the indicator is hidden and an alert with code C011-0 is shown.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;

using Plugin.LatestVersion;

namespace BelmeRen
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Page_C011 : ContentPageEx
	{
		public Page_C011 ()
		{
			InitializeComponent ();

            Service.Instance.SetStatusBarColor(this.BackgroundColor, Color.Transparent);

			// ExWebView
			webview.BackgroundColor = Color.FromHex(Service.Resources._color_toppage);
			// OnNavigating lets only this path load, so the web view stays on this local page.
			webview.Source = Service.localContentPath + "/top/index.html";
		}

		async void OnNavigating(object sender, WebNavigatingEventArgs e){

            try{

                if(e.Url.Contains("/top/index.html")){

                    return;

                }

				e.Cancel = true;

                // Connectivity is checked before dispatching, so when offline the tap only
                // produces the alert and no page switch.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet) {

					Services.GlobalizationService.NetworkConnection networkConnection = null;

					// The alert text follows the UI thread's culture. An unsupported culture
					// raises InvalidCultureException, and the text then falls back to en-GB.
					try {
						networkConnection = Services.GlobalizationService.NetworkConnection.FromCultureInfo(Thread.CurrentThread.CurrentUICulture);
					}
					catch (Services.GlobalizationService.InvalidCultureException) {
						networkConnection = Services.GlobalizationService.NetworkConnection.FromCultureInfo(new CultureInfo("en-GB"));
					}

					await Application.Current.MainPage.DisplayAlert(string.Empty, networkConnection.NotAvailable, networkConnection.OKButton);

					return;
                }

				// The markers are tested in order and the first match wins. A URL with none of the
				// markers stays cancelled and nothing else happens.
				if(e.Url.Contains("evrara_webshop_ja")) {
					OnTappedGoNext_ja(sender, e);
				}

				else if (e.Url.Contains("evrara_webshop_en")) {
					OnTappedGoNext_en(sender, e);
				}

				else if (e.Url.Contains("evrara_webshop_zh")) {
					OnTappedGoNext_zh(sender, e);
				}

			}
			catch(Exception){

				// The indicator is hidden first so it does not stay on screen behind the error
				// alert.
				Service.Indicator.ToggleIndicator(false);
				// The suffix C011-0 marks that the failure came from this navigation handler.
				await DisplayAlert("", Service.Resources.LoadString("syntax_error") + "(C011-0)", "OK");

			}

        }

        /// <summary>
        /// This handler does the same work as Page_C010's Japanese tap handler and uses the same
        /// shared guard flag.
        /// </summary>
        private void OnTappedGoNext_ja(object sender, EventArgs e) {

			// 連打防止
			if (Service.Instance.on_processing) { return; }
			Service.Instance.on_processing = true;

			BelmeRen.Embedded.AppResources.Culture = new System.Globalization.CultureInfo("ja-JP");
			Service.Instance.webview_open_url = "https://" + Service._server_url_api + "/app/indexpage?dispAdult=0&lang=ja";
			Service.Instance.webview_title = Service.Resources.LoadString("G010_title");
			Service.Instance.webview_background_color = Service.Resources._color_lang_ja;
            Application.Current.MainPage = new Page_G010(new CultureInfo("ja-JP"));

			Service.Instance.on_processing = false;
        }

		private void OnTappedGoNext_en(object sender, EventArgs e) {

			// 連打防止
			if (Service.Instance.on_processing) { return; }
			Service.Instance.on_processing = true;

			BelmeRen.Embedded.AppResources.Culture = new System.Globalization.CultureInfo("en-US");
			Service.Instance.webview_open_url = "https://" + Service._server_url_api + "/app/indexpage?dispAdult=0&lang=en";
			Service.Instance.webview_title = Service.Resources.LoadString("G010_title");
			Service.Instance.webview_background_color = Service.Resources._color_lang_en;
            Application.Current.MainPage = new Page_G010(new CultureInfo("en-GB"));

			Service.Instance.on_processing = false;
        }

		private void OnTappedGoNext_zh(object sender, EventArgs e) {

			// 連打防止
			if (Service.Instance.on_processing) { return; }
			Service.Instance.on_processing = true;

			BelmeRen.Embedded.AppResources.Culture = new System.Globalization.CultureInfo("zh-CN");
			Service.Instance.webview_open_url = "https://" + Service._server_url_api + "/app/indexpage?dispAdult=0&lang=zh";
			Service.Instance.webview_title = Service.Resources.LoadString("G010_title");
			Service.Instance.webview_background_color = Service.Resources._color_lang_zh;
			Application.Current.MainPage = new Page_G010(new CultureInfo("zh-CN"));

			Service.Instance.on_processing = false;
        }

        protected override void OnAppearing(){
            base.OnAppearing();

			// The page padding is refreshed from the safe-area insets on every appearance.
			page.Padding = Service.Instance.GetSafeAreaInsets();

        }

    }
}
