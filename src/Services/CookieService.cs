/*
 * Keeps one process-wide store of cookies read from HTTP responses and hands the whole store to a
 * platform cookie service after each update. SetCookiesAsync parses a response's Set-Cookie
 * headers with GetCookies and merges them into the static container, keyed by name and domain. It
 * then drops expired entries and passes a fresh copy of every stored cookie to the ICookieService
 * resolved through DependencyService. RemoveCookiesAsync calls that platform service directly and
 * does not touch the in-memory container.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BelmeRen.Services {
	public static class CookieService {
		/// <summary>
		/// Dictionary-backed store where each name and domain pair maps to at most one cookie; Add
		/// throws on a pair already present, so callers check Contains first or use Replace.
		/// </summary>
		public class CookieContainer {
			public int Count { get { return _cookies.Count; } }
			/// <summary>
			/// Builds a new collection on each read, so a caller may remove entries from the store
			/// while enumerating the returned copy.
			/// </summary>
			public CookieCollection Cookies {
				get {
					var cookies = new CookieCollection();
					foreach(Cookie cookie in _cookies.Values) {
						cookies.Add(cookie);
					}

					return cookies;
				}
			}

			public CookieContainer() {
			}

			public void Add(Cookie cookie_) {
				_cookies.Add(ID.FromCookie(cookie_), cookie_);
			}

			public bool Contains(Cookie cookie_) {
				return _cookies.ContainsKey(ID.FromCookie(cookie_));
			}

			public void Remove(Cookie cookie_) {
				_cookies.Remove(ID.FromCookie(cookie_));
			}

			public void Replace(Cookie cookie_) {
				var id = ID.FromCookie(cookie_);
				_cookies.Remove(id);
				_cookies.Add(id, cookie_);
			}

			IDictionary<ID, Cookie> _cookies = new Dictionary<ID, Cookie>();
		}

		/// <summary>
		/// Dictionary key built only from a cookie's name and domain; path plays no part, so two
		/// cookies that differ only in path share one entry.
		/// </summary>
		private class ID : IEquatable<ID> {
			public string Name { get; private set; }
			public string Domain { get; private set; }

			private ID() {
			}

			public static bool operator ==(ID lhs_, ID rhs_) {
				bool result = false;
				// The object casts keep these null checks from calling this operator again; with
				// either side null, object.Equals returns true only when both are null.
				if((object)lhs_ != null && (object)rhs_ != null) {
					result = lhs_.Equals(rhs_);
				} else {
					result = object.Equals(lhs_, rhs_);
				}

				return result;
			}
			public static bool operator !=(ID lhs_, ID rhs_) {
				bool result = false;
				if((object)lhs_ != null && (object)rhs_ != null) {
					result = !lhs_.Equals(rhs_);
				} else {
					result = !object.Equals(lhs_, rhs_);
				}

				return result;
			}

			public static ID FromCookie(Cookie cookie_) {
				return new ID() {
					Name = cookie_.Name,
					Domain = cookie_.Domain
				};
			}

			public bool Equals(ID rhs_) {
				bool identical = false;

				if(rhs_ != null) {
					identical = Name == rhs_.Name && Domain == rhs_.Domain;
				}

				return identical;
			}

			public override bool Equals(Object rhs_) {
				bool identical = false;

				if(rhs_ != null && rhs_ is ID) {
					identical = this.Equals(rhs_ as ID);
				}

				return identical;
			}

			/// <summary>
			/// Joins the same two fields that Equals compares, so equal IDs hash equally: name a
			/// and domain .b hash the string "a;.b".
			/// </summary>
			public override int GetHashCode() {
				return (Name + ";" + Domain).GetHashCode();
			}
		}

		private static CookieContainer _container;
		static CookieService() {
			_container = new CookieContainer();
		}

		public static Task SetCookiesAsync(HttpResponseMessage message_) {
			foreach(Cookie cookie in GetCookies(message_)) {
				// A stored cookie that arrives with an expiry at or before now is removed, and an
				// incoming cookie that has already expired is not added.
				if(_container.Contains(cookie)) {
					if(cookie.Expires <= DateTime.Now) {
						_container.Remove(cookie);
					} else {
						_container.Replace(cookie);
					}
				} else if(cookie.Expires > DateTime.Now) {
					_container.Add(cookie);
				}
			}

			// The loop enumerates a copy, so removing entries here is allowed; it clears stored
			// cookies whose time ran out since they were saved.
			foreach(Cookie cookie in _container.Cookies) {
				if(cookie.Expires <= DateTime.Now) {
					_container.Remove(cookie);
				}
			}

			return SetCookiesAsync(_container.Cookies);
		}

		public static Task RemoveCookiesAsync() {
			return DependencyService.Get<ICookieService>().RemoveCookiesAsync();
		}

		private static CookieCollection GetCookies(HttpResponseMessage message_) {
			CookieCollection cookies = new CookieCollection();
			if(message_ != null && message_.Headers.Contains("Set-Cookie")) {
				foreach(string header in message_.Headers.GetValues("Set-Cookie")) {
					// Attributes match only in the order this pattern lists them (path, expires,
					// Max-Age, path again, domain), each after "; "; a missing attribute leaves
					// its group empty, and if path is captured twice the group holds the later
					// capture.
					var keyValueMatch = Regex.Match(header, @"(?<name>[^=]+)=(?<value>[^;]+)(?:; path=(?<path>[^;]+))?(?:; expires=(?<expires>[^;]+))?(?:; Max-Age=(?<maxage>\d*))?(?:; path=(?<path>[^;]+))?(?:; domain=(?<domain>[^;]+))?");
					string expire = keyValueMatch.Groups["expires"].Value;
					if(!string.IsNullOrEmpty(expire)) {
						/// https://stackoverflow.com/a/13440391
						Match expiredMatch = Regex.Match(expire, @"[^,]+, (\d{2}-\w{3}-)(\d{2} .+)");
						if(expiredMatch.Success) {
							// A leading dot is always added to the domain, so a.b and .a.b map to
							// the same key.
							cookies.Add(new Cookie() {
								Name = keyValueMatch.Groups["name"].Value,
								Value = keyValueMatch.Groups["value"].Value,
								Path = keyValueMatch.Groups["path"].Value,
								Domain = keyValueMatch.Groups["domain"].Value.StartsWith(".") ? keyValueMatch.Groups["domain"].Value : "." + keyValueMatch.Groups["domain"].Value,
								Expires = DateTime.ParseExact(expiredMatch.Groups[1].Value + "20" + expiredMatch.Groups[2].Value, "dd-MMM-yyyy HH:mm:ss Z", CultureInfo.InvariantCulture)
							});
						} else {
							// Otherwise a four-digit year separated by dashes or spaces is
							// expected, and the captured text is parsed with whichever of the two
							// formats fits.
							Match _expiredMatch = Regex.Match(expire, @"[^,]+, (\d{2}[- ]\w{3}[- ]\d{4} \d{2}:\d{2}:\d{2} GMT)");
							cookies.Add(new Cookie() {
								Name = keyValueMatch.Groups["name"].Value,
								Value = keyValueMatch.Groups["value"].Value,
								Path = keyValueMatch.Groups["path"].Value,
								Domain = keyValueMatch.Groups["domain"].Value.StartsWith(".") ? keyValueMatch.Groups["domain"].Value : "." + keyValueMatch.Groups["domain"].Value,
								Expires = DateTime.ParseExact(_expiredMatch.Groups[1].Value, new[] { "dd-MMM-yyyy HH:mm:ss Z", "dd MMM yyyy HH:mm:ss Z" }, CultureInfo.InvariantCulture, DateTimeStyles.None)
							});
						}
					} else {
						// Without an expires attribute Max-Age sets the expiry; with neither the
						// cookie never expires here, so only a later Set-Cookie can replace it.
						cookies.Add(new Cookie() {
							Name = keyValueMatch.Groups["name"].Value,
							Value = keyValueMatch.Groups["value"].Value,
							Path = keyValueMatch.Groups["path"].Value,
							Domain = keyValueMatch.Groups["domain"].Value.StartsWith(".") ? keyValueMatch.Groups["domain"].Value : "." + keyValueMatch.Groups["domain"].Value,
							Expires = keyValueMatch.Groups["maxage"].Length > 0 ? DateTime.Now.AddSeconds(double.Parse(keyValueMatch.Groups["maxage"].Value, CultureInfo.InvariantCulture)) : DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)
						});
					}
				}
			}

			return cookies;
		}

		private static Task SetCookiesAsync(CookieCollection cookies_) {
			return DependencyService.Get<ICookieService>().SetCookiesAsync(cookies_);
		}
	}
}
