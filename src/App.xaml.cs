/*
 * Shows a blank placeholder page, then on start runs an optional store-version check and a loop
 * that keeps trying to authenticate, showing a localized network alert after each HTTP failure.
 * When the session service raises its Authentication event, the handler swaps in Page_C011.
 * Localized texts fall back to en-GB when the current UI culture is rejected.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Plugin.LatestVersion;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BelmeRen.Services;
using static BelmeRen.Services.GlobalizationService;
using BelmeRen.Views;

namespace BelmeRen
{
    public partial class App : Application
    {
        /// <summary>
        /// チェック前に遷移した場合にバージョンチェックをするかどうか。
        /// </summary>
        private readonly bool CHECK_LATEST_VERSION = false;

        /// <summary>
        /// Milliseconds to wait after a dismissed network alert before the next authentication
        /// attempt.
        /// </summary>
        private readonly int RETRY_INTERVAL = 1500;

        /// <summary>
        /// Set only from AuthenticateAsync's result; the start loop runs until it is true.
        /// </summary>
        private bool _checked;

        public App()
        {
            InitializeComponent();

            VersionTracking.Track();

            // The handler casts MainPage to BlankPage, so the event must fire while the blank page
            // is still shown.
            SessionService.Current.Authentication += OnAuthentication;

            MainPage = new BlankPage();
        }

        private event EventHandler Starting;

        protected override void OnStart()
        {
            // Handle when your app starts
            Starting += OnStarting;
            Starting?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

        private void OnAuthentication(object sender_, EventArgs e_)
        {
            // Unsubscribing first means the page swap happens only once, even if the event is
            // raised again.
            SessionService.Current.Authentication -= OnAuthentication;

            (MainPage as BlankPage).IsBusy = false;

            MainPage = new Page_C011();
        }

        private async void OnStarting(object sender_, EventArgs e_)
        {
            Starting -= OnStarting;

            // With CHECK_LATEST_VERSION false, the && short-circuits, so the store is never
            // queried.
            if (CHECK_LATEST_VERSION && !await CrossLatestVersion.Current.IsUsingLatestVersion())
            {
                // アプリが最新でない場合は更新ページを表示して終了。
                await UpdateAsync();

                (MainPage as BlankPage).IsBusy = false;

                return;
            }

            // トップ画面にあってセッションエラーの画面に戻る事がないのでここでクッキーを明示的に削除しておく。
            await CookieService.RemoveCookiesAsync();

            // A false result without an exception repeats the attempt at once, with no alert or
            // delay.
            while (!_checked)
            {
                try
                {
                    _checked = await SessionService.Current.AuthenticateAsync();
                }
                catch (HttpRequestException)
                {
                    NetworkConnection connection = null;

                    try
                    {
                        connection = NetworkConnection.FromCultureInfo(Thread.CurrentThread.CurrentUICulture);
                    }
                    catch (InvalidCultureException)
                    {
                        connection = NetworkConnection.FromCultureInfo(new CultureInfo("en-GB"));
                    }

                    // The delay starts only after the user dismisses this alert.
                    await Current.MainPage.DisplayAlert(string.Empty, connection.NotAvailable, connection.RetryButton);

                    await Task.Delay(RETRY_INTERVAL);
                }
            }
        }

        private async Task UpdateAsync()
        {
            Update message = null;

            try
            {
                message = Update.FromCultureInfo(Thread.CurrentThread.CurrentUICulture);
            }
            catch (InvalidCultureException)
            {
                message = Update.FromCultureInfo(new CultureInfo("en-GB"));
            }

#pragma warning disable IDE0010
            // Platforms other than Android and iOS show no alert and go straight to the store.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:

#pragma warning restore IDE0010

                    await Current.MainPage.DisplayAlert(string.Empty, message.Message, message.ButtonAndroid);

                    break;

                case Device.iOS:

                    await Current.MainPage.DisplayAlert(string.Empty, message.Message, message.ButtoniOS);

                    break;
            }

            await CrossLatestVersion.Current.OpenAppInStore();
        }
    }
}
