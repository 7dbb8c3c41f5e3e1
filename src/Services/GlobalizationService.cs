/*
 * Supplies the user-facing text for each app screen in one of three cultures: Japanese (ja-JP),
 * British English (en-GB) and Chinese (zh-CN). Each nested string-set class exposes text
 * properties and a static FromCultureInfo factory. The factory matches the culture's Name exactly
 * and returns a new instance of a private per-language subclass, whose constructor assigns every
 * property. Any other culture name raises InvalidCultureException rather than falling back to a
 * default language. No state is shared or cached, so every call builds a fresh object.
 */
using System;
using System.Globalization;

namespace BelmeRen.Services
{
    public static class GlobalizationService
    {
        /// <summary>
        /// Thrown by every FromCultureInfo factory when the culture's Name is not one of the three
        /// supported names; no message is passed to Exception, so the rejected culture is found in
        /// Culture rather than in Message.
        /// </summary>
        public class InvalidCultureException : Exception
        {
            /// <summary>
            /// The rejected culture, kept as given so a catch block can inspect its Name or choose
            /// another culture.
            /// </summary>
            public CultureInfo Culture { get; }

            public InvalidCultureException(CultureInfo culture_)
            {
                Culture = culture_;
            }
        }

        /// <summary>
        /// Login page
        /// </summary>
        public class LoginPage
        {
            /// <summary>
            /// Setters are protected, so only the language subclasses below assign these; to
            /// callers every property is read-only and holds the text fixed in that subclass's
            /// constructor.
            /// </summary>
            public string UsernameEntry { get; protected set; }
            public string PasswordEntry { get; protected set; }
            public string LoginButton { get; protected set; }
            public string LoginFailure { get; protected set; }
            public string LogoutConfirmation { get; protected set; }
            public string LogoutConfirmationAccept { get; protected set; }
            public string LogoutConfirmationCancel { get; protected set; }
            public string ForgotPasswordLabel { get; protected set; }
            public string LogoutNotAllowed { get; protected set; }

            /// <summary>
            /// Private constructor: only types nested in LoginPage, such as the three language
            /// subclasses, can derive from or create it, so FromCultureInfo is the only way to get
            /// an instance from outside.
            /// </summary>
            private LoginPage() { }

            /// <summary>
            /// Picks the language subclass by exact, case-sensitive comparison of culture_.Name;
            /// for example a culture named "en-GB" yields English, while "en-US" or the neutral
            /// "en" reaches the default branch and throws. A null culture_ fails on the Name access
            /// with NullReferenceException before any branch runs.
            /// </summary>
            public static LoginPage FromCultureInfo(CultureInfo culture_)
            {
                LoginPage result_ = null;

                switch (culture_.Name)
                {
                    case "ja-JP":
                        result_ = new Japanese();
                        break;

                    case "en-GB":
                        result_ = new English();
                        break;

                    case "zh-CN":
                        result_ = new Chinese();
                        break;

                    // Unsupported cultures are rejected here rather than mapped to a default
                    // language, so callers must either pass one of the three supported cultures or
                    // catch InvalidCultureException.
                    default:
                        throw new InvalidCultureException(culture_);
                }

                // result_ is never null here, since the only branch that leaves it unassigned
                // throws.
                return result_;
            }

            /// <summary>
            /// Each language subclass sets all nine properties in its constructor, so a returned
            /// LoginPage has no null text.
            /// </summary>
            private class Japanese : LoginPage
            {
                public Japanese()
                {
                    UsernameEntry = "ユーザーIDまたはメールアドレス";
                    PasswordEntry = "パスワード";
                    LoginButton = "ログイン";
                    LoginFailure = "ログイン情報が一致しません。ユーザーIDとパスワードをご確認の上、再度ログインしてください。";
                    LogoutConfirmation = "ログアウトしてもよろしいですか？";
                    LogoutConfirmationAccept = "はい";
                    LogoutConfirmationCancel = "いいえ";
                    ForgotPasswordLabel = "パスワードを忘れた場合";
                    LogoutNotAllowed = "ショッピングカート閲覧中はログアウトできません。";
                }
            }

            private class English : LoginPage
            {
                public English()
                {
                    UsernameEntry = "Username or Email Address";
                    PasswordEntry = "Password";
                    LoginButton = "Log In";
                    LoginFailure = "The login information you entered did not match our records. Please double-check and try again.";
                    LogoutConfirmation = "Are you sure you want to log out?";
                    LogoutConfirmationAccept = "Yes";
                    LogoutConfirmationCancel = "No";
                    ForgotPasswordLabel = "Forgot your password?";
                    LogoutNotAllowed = "You cannot log out while viewing the shopping cart.";
                }
            }

            private class Chinese : LoginPage
            {
                public Chinese()
                {
                    UsernameEntry = "用户ID或电子邮件地址";
                    PasswordEntry = "密码";
                    LoginButton = "登陆";
                    LoginFailure = "登陆情报不一致。请仔细检查，然后重试。";
                    LogoutConfirmation = "您确定要注退出登陆？";
                    LogoutConfirmationAccept = "是";
                    LogoutConfirmationCancel = "没有";
                    ForgotPasswordLabel = "忘记密码？";
                    LogoutNotAllowed = "查看购物车时无法退出登陆。";
                }
            }
        }


        /// <summary>
        /// Footer
        /// </summary>
        public class Footer
        {
            /// <summary>
            /// LoginButton holds the same text per language as LoginPage.LoginButton but is a
            /// separate copy; editing one does not change the other.
            /// </summary>
            public string NearestShopsButton { get; protected set; }
            public string LoginButton { get; protected set; }
            public string LogoutButton { get; protected set; }

            /// <summary>
            /// Same matching and failure rules as LoginPage.FromCultureInfo: only the three exact
            /// names succeed, and each call returns a new object.
            /// </summary>
            public static Footer FromCultureInfo(CultureInfo culture_)
            {
                Footer result_ = null;

                switch (culture_.Name)
                {
                    case "ja-JP":
                        result_ = new Japanese();
                        break;

                    case "en-GB":
                        result_ = new English();
                        break;

                    case "zh-CN":
                        result_ = new Chinese();
                        break;

                    default:
                        throw new InvalidCultureException(culture_);
                }

                return result_;
            }

            /// <summary>
            /// Each Footer subclass sets all three labels, so none is left null.
            /// </summary>
            private class Japanese : Footer
            {
                public Japanese()
                {
                    NearestShopsButton = "最寄りの店舗";
                    LoginButton = "ログイン";
                    LogoutButton = "ログアウト";
                }
            }

            private class English : Footer
            {
                public English()
                {
                    NearestShopsButton = "Nearest Stores";
                    LoginButton = "Log In";
                    LogoutButton = "Log Out";
                }
            }

            private class Chinese : Footer
            {
                public Chinese()
                {
                    NearestShopsButton = "最近的商店";
                    LoginButton = "登陆";
                    LogoutButton = "退出登陆";
                }
            }
        }

        public class NearestStores
        {
            /// <summary>
            /// Private, as in LoginPage, so instances come only from FromCultureInfo.
            /// </summary>
            private NearestStores() { }

            public string NearestShopsDistanceTitle { get; protected set; }
            /// <summary>
            /// A composite format string with two placeholders, {0} and {1}, in every language; a
            /// caller formatting it must pass at least two arguments or string.Format throws
            /// FormatException. For example, formatting the English text with "A" and "B" gives "A:
            /// approx. B".
            /// </summary>
            public string NearestShopsDistanceMessage { get; protected set; }
            public string NearestShopsDistanceNotAvailable { get; protected set; }
            public string NearestShopMapQuestion { get; protected set; }
            public string NearestShopMapAccept { get; protected set; }
            public string NearestShopMapCancel { get; protected set; }
            public string NearestShopMapNotAvailable { get; protected set; }

            /// <summary>
            /// Same exact-name switch as the other factories; the returned subclass decides all
            /// seven strings at once.
            /// </summary>
            public static NearestStores FromCultureInfo(CultureInfo culture_)
            {
                NearestStores result_ = null;

                switch (culture_.Name)
                {
                    case "ja-JP":
                        result_ = new Japanese();
                        break;

                    case "en-GB":
                        result_ = new English();
                        break;

                    case "zh-CN":
                        result_ = new Chinese();
                        break;

                    default:
                        throw new InvalidCultureException(culture_);
                }

                return result_;
            }

            private class Japanese : NearestStores
            {
                public Japanese()
                {
                    NearestShopsDistanceTitle = "最寄りの店舗";
                    // Keeps both placeholders in the same order as the other languages, so one
                    // call site can format the text for any of the three.
                    NearestShopsDistanceMessage = "{0}: 約 {1}";
                    NearestShopsDistanceNotAvailable = "位置情報サービスは現在ご利用になれません。";
                    NearestShopMapQuestion = "最寄りの店舗を地図アプリで表示しますか？";
                    NearestShopMapAccept = "はい";
                    NearestShopMapCancel = "いいえ";
                    NearestShopMapNotAvailable = "地図サービスは現在ご利用になれません。";
                }
            }

            private class English : NearestStores
            {
                public English()
                {
                    NearestShopsDistanceTitle = "Your Nearest Stores";
                    NearestShopsDistanceMessage = "{0}: approx. {1}";
                    NearestShopsDistanceNotAvailable = "The location service is currently unavailable.";
                    NearestShopMapQuestion = "Would you like to see your nearest store on a map?";
                    NearestShopMapAccept = "Yes";
                    NearestShopMapCancel = "No";
                    NearestShopMapNotAvailable = "The map service is currently unavailable.";
                }
            }

            private class Chinese : NearestStores
            {
                public Chinese()
                {
                    NearestShopsDistanceTitle = "最近的商店";
                    NearestShopsDistanceMessage = "{0}: 约 {1}";
                    NearestShopsDistanceNotAvailable = "定位服务当前不可用。";
                    NearestShopMapQuestion = "您想在地图上看到最近的商店吗？";
                    NearestShopMapAccept = "是";
                    NearestShopMapCancel = "没有";
                    NearestShopMapNotAvailable = "该地图服务当前不可用。";
                }
            }
        }

        /// <summary>
        /// Update
        /// </summary>
        public class Update
        {
            public string Message { get; protected set; }
            /// <summary>
            /// Separate captions for the App Store and Google Play buttons; every language sets
            /// both, alongside Message.
            /// </summary>
            public string ButtoniOS { get; protected set; }
            public string ButtonAndroid { get; protected set; }

            /// <summary>
            /// Like the other factories, returns a new subclass instance per call or throws
            /// InvalidCultureException for any name outside the three cases.
            /// </summary>
            public static Update FromCultureInfo(CultureInfo culture_)
            {
                Update result_ = null;

                switch (culture_.Name)
                {
                    case "ja-JP":
                        result_ = new Japanese();
                        break;

                    case "en-GB":
                        result_ = new English();
                        break;

                    case "zh-CN":
                        result_ = new Chinese();
                        break;

                    default:
                        throw new InvalidCultureException(culture_);
                }

                return result_;
            }

            /// <summary>
            /// Private constructor: the nested subclasses can still call it because nested types
            /// may use their enclosing type's private members.
            /// </summary>
            private Update() { }

            private class Japanese : Update
            {
                public Japanese()
                {
                    Message = "アプリの新しいバージョンがあります。アップデートしてください。";
                    ButtoniOS = "App Storeを開く";
                    ButtonAndroid = "Google Playを開く";
                }
            }

            private class English : Update
            {
                public English()
                {
                    Message = "There is a new version of this app available. Please update now.";
                    ButtoniOS = "Open App Store";
                    ButtonAndroid = "Open Google Play";
                }
            }

            private class Chinese : Update
            {
                public Chinese()
                {
                    Message = "有可用的新版本的应用程序。请更新。";
                    ButtoniOS = "开启App Store";
                    ButtonAndroid = "开启Google Play";
                }
            }
        }

        public class NetworkConnection
        {
            /// <summary>
            /// OKButton is the same "OK" text in all three languages, while NotAvailable and
            /// RetryButton differ per language.
            /// </summary>
            public string NotAvailable { get; protected set; }
            public string RetryButton { get; protected set; }
            public string OKButton { get; protected set; }

            private NetworkConnection() { }

            /// <summary>
            /// Same switch as the other four factories; supporting a new culture means adding a
            /// case and a subclass in all five sets, since any set left out throws
            /// InvalidCultureException for it.
            /// </summary>
            public static NetworkConnection FromCultureInfo(CultureInfo culture_)
            {
                NetworkConnection result_ = null;

                switch (culture_.Name)
                {
                    case "ja-JP":
                        result_ = new Japanese();
                        break;

                    case "en-GB":
                        result_ = new English();
                        break;

                    case "zh-CN":
                        result_ = new Chinese();
                        break;

                    default:
                        throw new InvalidCultureException(culture_);
                }

                return result_;
            }

            private class Japanese : NetworkConnection
            {
                public Japanese()
                {
                    NotAvailable = "インターネット接続がオフラインのようです。";
                    RetryButton = "再試行";
                    OKButton = "OK";
                }
            }

            private class English : NetworkConnection
            {
                public English()
                {
                    NotAvailable = "The Internet connection appears to be offline.";
                    RetryButton = "Retry";
                    OKButton = "OK";
                }
            }

            private class Chinese : NetworkConnection
            {
                public Chinese()
                {
                    NotAvailable = "互聯網连接似乎处于脱机状态。";
                    RetryButton = "重试";
                    OKButton = "OK";
                }
            }
        }
    }
}
