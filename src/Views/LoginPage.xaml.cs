/*
 * Login popup whose view model is built from the given web view and culture; it reloads that web
 * view on closing if the session's authenticated flag changed while open.
 */
using System.Globalization;

using BelmeRen.Services;
using BelmeRen.ViewModels;

using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelmeRen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : PopupPage
    {
        private WebView _webview;

        /// <summary>
        /// Snapshot taken in OnAppearing and compared in OnDisappearing.
        /// </summary>
        private bool _authenticated;

        public LoginPage(WebView webview_, CultureInfo culture_)
        {
            InitializeComponent();

            BindingContext = new LoginPageViewModel(webview_, culture_);

            _webview = webview_;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            _authenticated = SessionService.Current.Authenticated;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (SessionService.Current.Authenticated != _authenticated)
            {
                // Reloads on a change in either direction, login or logout; closing without a
                // change leaves the page as is.
                _webview.Reload();
            }
        }
    }
}
