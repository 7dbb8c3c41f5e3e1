/*
 * Lets the user pick Japanese, English or Chinese and moves the app on to Page_G010 in that
 * language. Each tap handler switches the resource culture, stores the target web address, title
 * and background colour on the shared Service singleton, and then replaces the application's
 * MainPage with a new Page_G010. The shared on_processing flag keeps a second tap from starting
 * another switch while one is running. Each time the page appears, its padding is refreshed from
 * the safe-area insets.
 */
using System;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BelmeRen.Services;

namespace BelmeRen
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Page_C010 : ContentPageEx
	{
		/// <summary>
		/// Sets the status bar to the page background and restores the resource culture from the
		/// culture Service currently reports.
		/// </summary>
		public Page_C010 ()
		{
			InitializeComponent ();
			Service.Instance.SetStatusBarColor(this.BackgroundColor, Color.Transparent);
			BelmeRen.Embedded.AppResources.Culture = new CultureInfo(Service.Instance.GetCurrentCultureInfo());
		}

		private void OnTappedGoNext_ja(object sender, EventArgs e){

            // on_processing lives on the Service singleton, so it is shared with other pages.
            // While it is set, any tap returns at once. It is cleared only after MainPage has been
            // replaced.
            if(Service.Instance.on_processing) { return; }
            Service.Instance.on_processing = true;

			BelmeRen.Embedded.AppResources.Culture = new System.Globalization.CultureInfo("ja-JP");
			// The lang query value follows the chosen language, e.g. host +
			// "/app/indexpage?dispAdult=0&lang=ja".
			Service.Instance.webview_open_url = "https://" + Service._server_url_api +  "/app/indexpage?dispAdult=0&lang=ja";
			Service.Instance.webview_title = Service.Resources.LoadString("G010_title");
			Service.Instance.webview_background_color = Service.Resources._color_lang_ja;

			Application.Current.MainPage = new Page_G010(new CultureInfo("ja-JP"));

            Service.Instance.on_processing = false;
        }

		private void OnTappedGoNext_en(object sender, EventArgs e){

            if (Service.Instance.on_processing) { return; }
            Service.Instance.on_processing = true;

			BelmeRen.Embedded.AppResources.Culture = new System.Globalization.CultureInfo("en-US");
			Service.Instance.webview_open_url = "https://" + Service._server_url_api +  "/app/indexpage?dispAdult=0&lang=en";
			Service.Instance.webview_title = Service.Resources.LoadString("G010_title");
			Service.Instance.webview_background_color = Service.Resources._color_lang_en;

			Application.Current.MainPage = new Page_G010(new CultureInfo("en-GB"));

            Service.Instance.on_processing = false;
        }

        private void OnTappedGoNext_zh(object sender, EventArgs e){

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

			// This runs on every appearance, not once, so the inset padding is read again each
			// time the page is shown.
			page.Padding = Service.Instance.GetSafeAreaInsets();

		}
	}
}
