/*
 * Hosts a web view page whose colors, title and start URL come from the shared service, and
 * decides what happens to each navigation request. The constructor styles the header, loads the
 * start URL and gives the view model a login or logout label and image chosen by session state.
 * OnNavigating checks each URL in turn: local content passes untouched, and a back-to-top prefix
 * reloads the start URL. Listed prefixes open in the system browser, allowed URLs load here with
 * the indicator shown, and the rest are cancelled and sent to a PDF or URI opener. OnNavigated
 * hides the indicator, and all three back handlers step back through web history or replace the
 * main page.
 */
using BelmeRen.Services;
using BelmeRen.ViewModels;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelmeRen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Page_G010 : ContentPageEx
    {
        private readonly string IMAGE_AUTHENTICATION_LOGIN = "button_login.png";
        private readonly string IMAGE_AUTHENTICATION_LOGOUT = "button_logout.png";
        /// <summary>
        /// URLs starting with any of these prefixes make the web view load the start URL from the
        /// service again.
        /// </summary>
        private readonly IList<string> URL_BACK_TO_TOP = new List<string>
        {
            "https://my.shop.example/customer/login/",
        };
        /// <summary>
        /// Requests matching these prefixes are cancelled here and opened through Browser.OpenAsync
        /// in system-preferred mode, so they leave this web view.
        /// </summary>
        private readonly IList<string> URL_OPEN_IN_EMBEDDED_BROWSER = new List<string>
        {
            "https://earth.shop.example/",
            "https://bids.shop.example/auction/",
            "https://shop.example/",
            "https://my.shop.example/pre/",
            "https://www.shop.example/",
        };

        public Page_G010(CultureInfo culture_)
        {
            InitializeComponent();

            BackgroundColor = Color.FromHex(Service.Instance.webview_background_color);
            header.BackgroundColor = Color.FromHex(Service.Instance.webview_background_color);
            Service.Instance.SetStatusBarColor(header.BackgroundColor, Color.Transparent);

            title.Text = Service.Instance.webview_title;

            webview.BackgroundColor = Color.White;
            webview.Source = Service.Instance.webview_open_url;

            var viewModel = new Page_G010ViewModel(webview, culture_);
            // The label and image are picked once, from the session state at construction time.
            viewModel.AuthenticationLabel.Value = SessionService.Current.Authenticated ? GlobalizationService.Footer.FromCultureInfo(culture_).LogoutButton
                                                                                        : GlobalizationService.Footer.FromCultureInfo(culture_).LoginButton;
            viewModel.AuthenticationImage.Value = SessionService.Current.Authenticated ? IMAGE_AUTHENTICATION_LOGOUT
                                                                                        : IMAGE_AUTHENTICATION_LOGIN;
            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The safe-area insets are read again each time the page appears, not only once.
            page.Padding = Service.Instance.GetSafeAreaInsets();
        }

        async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            try
            {
                // Local content returns before the title update, so the title keeps its previous
                // text.
                if (e.Url.IndexOf(Service.localContentPath, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    return;
                }
                // The title shows the URL with the https API server prefix removed; other URLs are
                // shown in full.
                title.Text = e.Url.Replace("https://" + Service._server_url_api, "");

                bool isMatch = false;
                // The loop stops at the first prefix that matches; StartsWith with no comparison
                // argument is case-sensitive and uses the current culture.
                for (var i = 0; !isMatch && i < URL_BACK_TO_TOP.Count; ++i)
                {
                    isMatch = e.Url.StartsWith(URL_BACK_TO_TOP[i]);
                }
                if (isMatch)
                {
                    webview.Source = Service.Instance.webview_open_url;
                    return;
                }
                
                for (var i = 0; !isMatch && i < URL_OPEN_IN_EMBEDDED_BROWSER.Count; ++i)
                {
                    isMatch = e.Url.StartsWith(URL_OPEN_IN_EMBEDDED_BROWSER[i]);
                }
                if (isMatch)
                {
                    e.Cancel = true;
                    await Xamarin.Essentials.Browser.OpenAsync(e.Url, BrowserLaunchMode.SystemPreferred);
                    return;
                }

                // The loading indicator is turned on here and turned off again in OnNavigated.
                if (Service.AllowWebViewUrl(e.Url))
                {
                    Service.Indicator.ToggleIndicator(true);
                    return;
                }

                // Every URL that reaches this point is kept out of the web view.
                e.Cancel = true;
                // The check matches ".pdf" anywhere in the URL, including the query string.
                if (e.Url.IndexOf(".pdf", StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    Service.Instance.OpenPdf(new Uri(e.Url));
                    return;
                }
                Service.Instance.OpenUri(new Uri(e.Url));
            }
            catch (Exception)
            {
                // Any exception, such as a malformed URL passed to new Uri, hides the indicator
                // and shows an alert tagged G010-0.
                Service.Indicator.ToggleIndicator(false);
                await DisplayAlert("", Service.Resources.LoadString("syntax_error") + "(G010-0)", "OK");
            }
        }

        void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            Service.Indicator.ToggleIndicator(false);
        }

        void OnTappedGoBack(object sender, EventArgs e)
        {
            GoBack();
        }

        void OnTappedGoPrev(object sender, EventArgs e)
        {
            GoBack();
        }

        protected override bool OnBackButtonPressed()
        {
            GoBack();
            // Returning true stops the platform's default back action, so GoBack alone handles it.
            return true;
        }

        private void GoBack()
        {
            if (webview.CanGoBack)
            {
                webview.GoBack();
            }
            else
            {
                // When no web history is left, the whole main page is replaced by Page_C011.
                Application.Current.MainPage = new Page_C011();
            }
        }
    }
}
