/*
 * Backs the login popup. It fills the entry placeholders and labels from localized texts for the
 * given culture and enables login only while both username and password are non-empty. It sends
 * the credentials to the current session, closing the popup on success or showing a failure alert,
 * with a localized connection alert on a network error. The forgot-password command closes the
 * popup and opens the reset page in the browser, with a language code taken from the culture.
 */
using System;
using System.Net.Http;
using System.Globalization;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using Reactive.Bindings;
using Rg.Plugins.Popup.Services;
using BelmeRen.Services;

namespace BelmeRen.ViewModels {
	public class LoginPageViewModel {
		public ReactivePropertySlim<string> Username { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> Password { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> UsernameEntryPlaceholder { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> PasswordEntryPlaceholder { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> AuthenticationButtonLabel { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> ForgotPasswordLabel { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public AsyncReactiveCommand AuthenticationCommand { get; }
		public AsyncReactiveCommand ForgotPasswordCommand { get; } = new AsyncReactiveCommand();
		public AsyncReactiveCommand CloseCommand { get; } = new AsyncReactiveCommand();
		public event EventHandler AuthenticationChanged;

		private readonly string URL_PASSWORD_RESET = "https://my.webshop.example/customer/resetpswd/?lc=";

		public LoginPageViewModel(WebView webview_, CultureInfo culture_) {
			Username.Value = string.Empty;
			Password.Value = string.Empty;

			var localization = GlobalizationService.LoginPage.FromCultureInfo(culture_);
			UsernameEntryPlaceholder.Value = localization.UsernameEntry;
			PasswordEntryPlaceholder.Value = localization.PasswordEntry;
			AuthenticationButtonLabel.Value = localization.LoginButton;
			ForgotPasswordLabel.Value = localization.ForgotPasswordLabel;

			CloseCommand.Subscribe(async _ => await PopupNavigation.Instance.PopAsync());
			// Merge fires on an edit to either field, and each emission checks both current
			// values; RaiseLatestValueOnSubscribe feeds the starting empty strings in, so the
			// command begins disabled.
			AuthenticationCommand = Username.Merge(Password).Select(_ => !string.IsNullOrEmpty(Username.Value) && !string.IsNullOrEmpty(Password.Value)).ToAsyncReactiveCommand();
			AuthenticationCommand.Subscribe(async _ => {
				// The state before the attempt is saved so that AuthenticationChanged fires only
				// when the attempt actually changes it, in either direction.
				bool authenticated = SessionService.Current.Authenticated;

				try {
					await SessionService.Current.AuthenticateAsync(new SessionService.Credential() {
						Username = Username.Value,
						Password = Password.Value
					});

					if(!SessionService.Current.Authenticated) {
						await Application.Current.MainPage.DisplayAlert(string.Empty, localization.LoginFailure, "OK");
					} else {
						await PopupNavigation.Instance.PopAsync();
					}

					if(SessionService.Current.Authenticated != authenticated) {
						AuthenticationChanged?.Invoke(this, EventArgs.Empty);
					}
				} catch(HttpRequestException) {
					var networkConnection = GlobalizationService.NetworkConnection.FromCultureInfo(culture_);
					await Application.Current.MainPage.DisplayAlert(string.Empty, networkConnection.NotAvailable, networkConnection.OKButton);
				}
			});
			ForgotPasswordCommand.Subscribe(async _ => {
				await PopupNavigation.Instance.PopAsync();

				// Cultures other than en-GB, ja-JP and zh-CN leave language null, and
				// concatenating null adds nothing, so the lc parameter ends up empty.
				string language = null;
				switch(culture_.Name) {
					case "en-GB":
						language = "en";
						break;
					case "ja-JP":
						language = "ja";
						break;
					case "zh-CN":
						language = "zh";
						break;
				}

				await Browser.OpenAsync(URL_PASSWORD_RESET + language);
			});
		}
	}
}
