/*
 * Service is the base for platform-dependent services. Its static Instance exposes the protected
 * _instance field, and the nested Resources and Indicator helpers reach the platform through it.
 * While that field is null, Resources returns null and Indicator skips only the screen-sleep call,
 * still pushing and popping the popup. Most virtual members return neutral defaults (false, null,
 * the input colour, or nothing) for derived classes to override. Shared state lives in static
 * fields, and the static AllowWebViewUrl checks a URL against a list of host entries, some of
 * which also carry a path prefix.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Timers;
using System.IO;
using System.Resources;
using System.Text.Json;
using System.Text.Json.Serialization;
using Xamarin.Forms;
using System.Net.Sockets;
using Xamarin.Essentials;
using BelmeRen.Embedded;
using Rg.Plugins.Popup.Services;

namespace BelmeRen
{
    //---------------------------------------------
    // プラットフォーム依存サービス実装
    //---------------------------------------------
    public class Service
    {

        public static readonly string _regist_mail_to = "regist@shop.example";

        public static readonly string _server_url_api = "order.shop.example";    // 本番用

        /// <summary>
        /// Built once when the type initializes, from VersionTracking.CurrentVersion, so the value
        /// stays fixed for the rest of the process.
        /// </summary>
        public static readonly string _custom_user_agent = "example-webshop-app-"+Xamarin.Essentials.VersionTracking.CurrentVersion;
        public static readonly int _auth_retry_count = 5;       // 認証

        public static readonly int _timeOut = 1800;

        protected static Service _instance = null;
        /// <summary>
        /// Read-only here; because _instance is protected static, only Service or a derived class
        /// can assign it.
        /// </summary>
        public static Service Instance
        {
            get { return _instance; }
        }

        protected static ResourceManager _resmanager = null;
        // アプリからしか呼び出さないクラス
        public class Resources
        {
            public static readonly string _color_toppage = "#E60012";

            public static readonly string _color_lang_ja = "#E60012";
            public static readonly string _color_lang_en = "#131A43";
            public static readonly string _color_lang_zh = "#F1C103";

            /// <summary>
            /// Returns null while no Instance exists; otherwise it calls the protected virtual
            /// LoadString, which this nested class may call because nested types can reach the
            /// enclosing type's protected members.
            /// </summary>
            public static string LoadString(string resKey)
            {
                if (Service.Instance == null) return null;
                return Service.Instance.LoadString(resKey);
            }

            /// <summary>
            /// Same pattern as LoadString; the base Service.LoadImage returns null, so an image
            /// comes back only from an override.
            /// </summary>
            public static Stream LoadImage(string img_name)
            {
                if (Service.Instance == null) return null;
                return Service.Instance.LoadImage(img_name);
            }
        }
        //     画面のローディング表示
        public class Indicator
        {
            /// <summary>
            /// The PopupStack check keeps repeated true calls from stacking a second Page_P010.
            /// Hiding pops only when Page_P010 is on top, so if another popup sits above it,
            /// nothing is popped and screen sleep stays disabled. PushAsync and PopAsync are not
            /// awaited, so the method returns before the popup animation ends.
            /// </summary>
            public static void ToggleIndicator(bool Navigating)
            {
                // Shows the loading popup while a page loads, with screen sleep off until it closes.
                if (Navigating && !PopupNavigation.Instance.PopupStack.Any(page => page is Page_P010))
                {
                    Service.Instance?.ScleenSleepDisabled(true);
                    PopupNavigation.Instance.PushAsync(new Page_P010());
                }
                else if (!Navigating && PopupNavigation.Instance.PopupStack.LastOrDefault() is Page_P010)
                {
                    Service.Instance?.ScleenSleepDisabled(false);
                    PopupNavigation.Instance.PopAsync(false);
                }
            }
        }

        public static string localContentPath => _local_content_path;
        /// <summary>
        /// Wraps the shared static _stopTimeOut, so a change through this property is seen by every
        /// caller.
        /// </summary>
        public static bool stopTimeOut
        { 
            get { return _stopTimeOut; }
            set { _stopTimeOut = value; }
        }

        //----------------------------------------------------------------------------
        // 初期化
        //----------------------------------------------------------------------------
        public bool BaseConstruct(string uuid, bool mode = true)
        {
            // The root check runs first, so on a rooted device false is returned and deviceID
            // keeps its earlier value.
            if (IsRoot())
            {
                // 脱獄端末
                return false;
            }

            // deviceID is static, so the most recent successful BaseConstruct call sets it for all
            // instances.
            deviceID = uuid;

            return true;
        }

        //----------------------------------------------------------------------------
        // root化端末確認
        //----------------------------------------------------------------------------
        public virtual bool IsRoot()
        {
            // The base returns false, so BaseConstruct always succeeds unless a derived class
            // overrides this.
            return false;
        }


        protected static string deviceID;
        //------------------------------------------------------
        //      各セーフエリア情報を取得
        //------------------------------------------------------
        public virtual Thickness GetSafeAreaInsets()
        {
            // Returns the shared static inset, which starts as 20 on top and 0 on the other sides.
            return _safeAreaInsets;
        }
        public virtual void ResetSafeAreaInsets()
        {
            // Clears only the flag; _safeAreaInsets keeps its current value.
            _acquiredInsets = false;
        }

        //--------------------------------------------
        //      言語を取得
        //--------------------------------------------
        public virtual string GetCurrentCultureInfo()
        {
            return null;
        }

        //--------------------------------------------
        //      セーフエリアを塗りつぶす
        //--------------------------------------------
        public virtual void SetStatusBarColor(Color drawColor, Color blendColor)
        {
        }

        //--------------------------------------------
        //      ブレンドした色を取得
        //--------------------------------------------
        public virtual Color GetMixedColor(Color drawColor, Color blendColor)
        {
            // The base ignores blendColor and returns drawColor unchanged.
            return drawColor;
        }

        //--------------------------------------------
        //      リソースを取得
        //--------------------------------------------
        protected virtual string LoadString(string resKey)
        {
            // Looks the key up under AppResources.Culture; ResourceManager.GetString returns null
            // when the key is not found.
            return AppResources.ResourceManager.GetString(resKey, AppResources.Culture);
        }

        protected virtual System.IO.Stream LoadImage(string img_name)
        {
            return null;
        }


        //------------------------------------------------------
        //      redirectして外部ブラウザを呼び出し（ログインアカウント用）
        //------------------------------------------------------
        public virtual bool OpenUri(System.Uri uri)
        {
            return false;
        }

        //------------------------------------------------------
        //      外部カレンダーアプリを呼び出し
        //------------------------------------------------------
        public virtual bool OpenCalendar()
        {
            return false;
        }

        //------------------------------------------------------
        //      外部PDFアプリを呼び出し
        //------------------------------------------------------
        public virtual bool OpenPdf(System.Uri uri)
        {
            return false;
        }

        //------------------------------------------------------
        //      外部メールアプリを呼び出し
        //------------------------------------------------------
        public virtual bool OpenMailer()
        {
            return false;
        }

        //------------------------------------------------------
        //      アプリバージョンを取得
        //------------------------------------------------------
        public virtual string GetVersionName()
        {
            return null;
        }
        public virtual string GetDeviceName()
        {
            return null;
        }

        //------------------------------------------------------
        //      Pickerの挙動修正用
        //------------------------------------------------------
        public virtual bool AddBlankPickerItem()
        {
            // The base reports true.
            return true;
        }

        //------------------------------------------------------
        //      CloseMainWindow
        //------------------------------------------------------
        public virtual void CloseMainWindow()
        {
        }

        public virtual void ScleenSleepDisabled(bool keepOn)
        {
        }

        public virtual string GetAppStoreUrl()
        {
            return null;
        }

        public virtual string GetAppVersion()
        {
            return null;
        }



        protected static readonly string userFile = "user.dat";

        //------------------------------------------------------
        //      共有メンバ
        //------------------------------------------------------
        protected static string _local_content_path = "";
        protected static bool _stopTimeOut = false;
        /// <summary>
        /// Thickness arguments are left, top, right, bottom, so this default is a 20-unit top
        /// margin only.
        /// </summary>
        protected static Thickness _safeAreaInsets = new Thickness(0, 20, 0, 0);
        protected static bool _acquiredInsets = false;



        //------------------------------------------------------
        //      プロパティ メンバ
        //------------------------------------------------------
        public bool on_processing { get; set;}
        public string webview_open_url { get; set; }
        public string webview_title { get; set; }
        public string webview_background_color { get; set; }

        // ステータスバーの高さを除いたデバイスのサイズ
        public Size screen_size { get; set; }


        // WebViewで開くことを許可するエンドポイント
        private static readonly string[] _allowUrls = {
                Service._server_url_api,
                "ekizo.shop.example",
                "tools.shop.example",
                "img.shop.example",
                "my.shop.example/customer",
                "my.shop.example/receipt"
        };

        public static bool AllowWebViewUrl(string url)
        {
            // Relative or malformed strings fail TryCreate with UriKind.Absolute and are rejected.
            if (!System.Uri.TryCreate(url, UriKind.Absolute, out System.Uri uri))
            {
                return false;
            }
            // Only http and https pass; for example, a file: or javascript: URI is rejected here,
            // before the list is consulted.
            if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps)
            {
                return false;
            }
            for (int i = 0; i < _allowUrls.GetLength(0); i++)
            {
                string entry = _allowUrls[i];
                // An entry is split at its first slash. "my.shop.example/receipt" gives host
                // "my.shop.example" and path "/receipt", while "img.shop.example" gives that host
                // and a null path, meaning any path on it is accepted.
                int slash = entry.IndexOf('/');
                string host = slash >= 0 ? entry.Substring(0, slash) : entry;
                string path = slash >= 0 ? entry.Substring(slash) : null;
                if (!IsAllowedHost(uri.Host, host))
                {
                    // A host mismatch moves on to the next entry, so a host listed twice with
                    // different paths is tried against each path.
                    continue;
                }
                if (path == null || uri.AbsolutePath.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsAllowedHost(string urlHost, string allowedHost)
        {
            // Accepts the exact host or any subdomain of it. "a.tools.shop.example" matches
            // "tools.shop.example", while the leading dot in the suffix keeps
            // "xtools.shop.example" from matching.
            return string.Equals(urlHost, allowedHost, StringComparison.OrdinalIgnoreCase)
                || urlHost.EndsWith("." + allowedHost, StringComparison.OrdinalIgnoreCase);
        }

    }
}
