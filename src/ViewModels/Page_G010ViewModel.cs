/*
 * Drives the page footer: a nearest-shops button, and a login/logout button whose label and image
 * follow the session state. Two Navigating handlers are attached to the web view. One records
 * whether a signed-in user is going to a cart address, which later blocks logout; the other
 * cancels navigation and shows an alert when there is no internet access. The shops command lists
 * up to two closest shops with distances and offers to open the nearest one in the map app. The
 * authentication command opens a cached login popup when signed out, and runs a confirmed logout
 * when signed in.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;
using Reactive.Bindings;
using Rg.Plugins.Popup.Services;
using BelmeRen.Services;
using BelmeRen.Models;
using BelmeRen.Views;

namespace BelmeRen.ViewModels {
	public class Page_G010ViewModel {
		public ReactivePropertySlim<string> NearestShopsLabel { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> AuthenticationLabel { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public ReactivePropertySlim<string> AuthenticationImage { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
		public AsyncReactiveCommand AuthenticationCommand { get; } = new AsyncReactiveCommand();
		public AsyncReactiveCommand NearestShopsCommand { get; } = new AsyncReactiveCommand();

		private readonly string IMAGE_AUTHENTICATION_LOGIN = "button_login.png";
		private readonly string IMAGE_AUTHENTICATION_LOGOUT = "button_logout.png";
		/// <summary>
		/// Address prefixes on which logout is refused; a navigation whose URL starts with any of
		/// them sets _cart to true.
		/// </summary>
		private readonly IList<string> URL_LOGOUT_PROHIBITED = new List<string>() {
			"https://cart.webshop.example/cart/"
		};
		/// <summary>
		/// Cached login popup, reused each time it is opened until a successful login clears it.
		/// </summary>
		private LoginPage _login;
		/// <summary>
		/// Stays null until a navigation happens while authenticated; logout takes null as not on
		/// the cart.
		/// </summary>
		private bool? _cart;
		private readonly int NUM_SHOPS_TO_DISPLAY = 2;
		/// <summary>
		/// Created once and reused, so the same delegate is attached to each new login view model.
		/// </summary>
		private EventHandler _loginChanged;

		public Page_G010ViewModel(WebView webview_, CultureInfo culture_) {
			NearestShopsLabel.Value = GlobalizationService.Footer.FromCultureInfo(culture_).NearestShopsButton;
			webview_.Navigating += (o_, e_) => {
				if(SessionService.Current.Authenticated) {
					// Reset to false on each signed-in navigation, and the loop stops at the first
					// matching prefix; a navigation while signed out leaves the last value in
					// place.
					_cart = false;
					for(int i = 0; !_cart.Value && i < URL_LOGOUT_PROHIBITED.Count; ++i) {
						_cart = (e_.Url.StartsWith(URL_LOGOUT_PROHIBITED[i]));
					}
				}
			};
			webview_.Navigating += async (o_, e_) => {
				if(Connectivity.NetworkAccess != NetworkAccess.Internet) {
					// Cancel is set before the first await, while the event is still being raised;
					// the alert follows afterwards.
					e_.Cancel = true;
					var networkConnection = GlobalizationService.NetworkConnection.FromCultureInfo(culture_);
					await Application.Current.MainPage.DisplayAlert(string.Empty, networkConnection.NotAvailable, networkConnection.OKButton);
				}
			};
			NearestShopsCommand.Subscribe(async _ => {
				Location location = await GeolocationService.GetLocationAsync();
				var localization = GlobalizationService.NearestStores.FromCultureInfo(culture_);

				if(null != location) {
					var message = new StringBuilder();
					// Index 0 is taken as the nearest shop and is the one offered on the map.
					var shops = await BrivebexShopCollection.GetShopsOrderedByDistanceAsync(location);
					// An empty shop list shows no alert at all.
					if(shops.Count >= 1) {
						for(int i = 0; i < shops.Count && i < NUM_SHOPS_TO_DISPLAY; ++i) {
							// Distances of 1000 or more are divided by 1000 and shown in km with
							// one decimal place; smaller ones are shown in whole m.
							message.Append(string.Format(localization.NearestShopsDistanceMessage, shops[i].GetShopName(culture_), string.Format(shops[i].Distance >= 1000 ? "{0:N1} km" : "{0:N0} m", shops[i].Distance >= 1000 ? shops[i].Distance / 1000 : shops[i].Distance)));
							if(i < NUM_SHOPS_TO_DISPLAY) {
								message.Append("\n");
							}
						}

						await Application.Current.MainPage.DisplayAlert(localization.NearestShopsDistanceTitle, message.ToString(), "OK");
						if(await Application.Current.MainPage.DisplayAlert(string.Empty, localization.NearestShopMapQuestion, localization.NearestShopMapAccept, localization.NearestShopMapCancel)) {
							// Any exception while launching the map app is replaced by the
							// localized not-available alert.
							try {
								await Map.OpenAsync(shops[0].Location, new MapLaunchOptions {
									Name = shops[0].GetFullShopName(culture_),
									NavigationMode = NavigationMode.Default
								});
							} catch(Exception) {
								await Application.Current.MainPage.DisplayAlert(string.Empty, localization.NearestShopMapNotAvailable, "OK");
							}
						}
					}
				} else {
					await Application.Current.MainPage.DisplayAlert(localization.NearestShopsDistanceTitle, localization.NearestShopsDistanceNotAvailable, "OK");
				}
			});
			AuthenticationCommand.Subscribe(async _ => {
				if(!SessionService.Current.Authenticated) {
					// A popup closed without logging in keeps _login set, so reopening it shows
					// the same instance and view model.
					if(null == _login) {
						_login = new LoginPage(webview_: webview_, culture_: culture_);
						(_login.BindingContext as LoginPageViewModel).AuthenticationChanged += _loginChanged ?? (_loginChanged = (o_, e_) => {
							// Only a change into the signed-in state updates the footer; clearing
							// _login then makes the next sign-in build a fresh popup.
							if(SessionService.Current.Authenticated) {
								AuthenticationLabel.Value = GlobalizationService.Footer.FromCultureInfo(culture_).LogoutButton;
								AuthenticationImage.Value = IMAGE_AUTHENTICATION_LOGOUT;
								_login = null;
							}
						});
					}
					await PopupNavigation.Instance.PushAsync(_login);
				} else {
					var localization = GlobalizationService.LoginPage.FromCultureInfo(culture_);
					// This is true only when the last signed-in navigation matched a prohibited
					// prefix; a null or false value lets the confirmation through.
					if(_cart == true) {
						await Application.Current.MainPage.DisplayAlert(string.Empty, localization.LogoutNotAllowed, "OK");
					} else if(await Application.Current.MainPage.DisplayAlert(string.Empty, localization.LogoutConfirmation, localization.LogoutConfirmationAccept, localization.LogoutConfirmationCancel)) {
						try {
							// Whatever UnauthenticateAsync returns, the session flag is checked
							// again before the button switches to login, and the web view is then
							// reloaded.
							if(await SessionService.Current.UnauthenticateAsync()) {
								if(!SessionService.Current.Authenticated) {
									AuthenticationLabel.Value = GlobalizationService.Footer.FromCultureInfo(culture_).LoginButton;
									AuthenticationImage.Value = IMAGE_AUTHENTICATION_LOGIN;
								}
								webview_.Reload();
							} else {
								if(!SessionService.Current.Authenticated) {
									AuthenticationLabel.Value = GlobalizationService.Footer.FromCultureInfo(culture_).LoginButton;
									AuthenticationImage.Value = IMAGE_AUTHENTICATION_LOGIN;
								}
								webview_.Reload();
							}
						} catch(HttpRequestException) {
							var networkConnection = GlobalizationService.NetworkConnection.FromCultureInfo(culture_);
							await Application.Current.MainPage.DisplayAlert(string.Empty, networkConnection.NotAvailable, networkConnection.OKButton);
						}
					}
				}
			});
		}
	}
}
