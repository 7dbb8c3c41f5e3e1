/*
 * Runs the app end to end through AppRun, with one test for each job. Each test starts a run,
 * sends phone commands such as "link", "go", "tap", "type", "answer" and "network", and checks the
 * printed screen or the output that a command printed. A run deletes the stored session file
 * unless it is given keepSession. Tests that stop or replace the shared sign-in server restart a
 * plain one in a finally block, because the server is static and the tests after them run one at a
 * time against it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelmeRen.Tests
{
    /// <summary>
    /// One test a job, through the app as the host runs it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The English shop page that link 2 opens; a login-page redirect, the back button and a
        /// cancelled offline navigation all land back on it.
        /// </summary>
        private const string ShopUrlEn = "https://order.shop.example/app/indexpage?dispAdult=0&lang=en";

        /// <summary>
        /// Two runs in a row: the first logs in, which writes the session file, and the second must
        /// come up logged in from that file alone.
        /// </summary>
        [Fact]
        public void Start_shows_the_blank_page_then_the_start_page_and_a_new_run_restores_the_session()
        {
            using (var run = new AppRun())
            {
                // IndexOf gives -1 when the text is absent, so the blank page is checked for first
                // and then used as the point the start page must come after.
                int blank = run.Output.IndexOf("page: BlankPage #E60012\n  spinner");
                Assert.True(blank >= 0);
                Assert.True(run.Output.IndexOf("page: Page_C011") > blank);
                Assert.Contains("link 2: English", run.Screen);
                run.LogIn();
            }
            // keepSession leaves the session file in place, while the constructor still resets the
            // in-memory session, cookies and popups, so the logged-in state seen here can only
            // come from the file.
            using (var run = new AppRun(keepSession: true))
            {
                run.Do("link 2");
                Assert.Contains("label: Log Out", run.Screen);
                Assert.Contains("cookies: belmeren_session=", run.Screen);
            }
        }

        /// <summary>
        /// The first part stops the server outright; the second starts one that hangs instead of
        /// answering.
        /// </summary>
        [Fact]
        public void Start_with_a_stored_session_and_the_server_down_retries_until_it_gets_through()
        {
            using (var run = new AppRun())
            {
                // Leaves a session file that both later runs keep.
                run.LogIn();
            }
            AppRun.StopServer();
            using (var run = new AppRun(keepSession: true))
            {
                // The finally block restarts the server even when an assertion fails, so later
                // tests still find it.
                try
                {
                    Assert.Contains("page: BlankPage", run.Screen);
                    Assert.Contains("The Internet connection appears to be offline.\n  [Retry]", run.Screen);
                    // A retry while the server is still down only brings the same alert back.
                    run.Do("answer Retry");
                    Assert.Contains("[Retry]", run.Screen);
                }
                finally
                {
                    AppRun.StartServer();
                }
                // Once the server is back, one retry gets through and the stored session is still
                // valid.
                run.Do("answer Retry", "link 2");
                Assert.Contains("label: Log Out", run.Screen);
            }

            // A server that does not answer in time, first to the key and then to the login, is
            // unreachable too: each timeout gives the alert, and the stored session stays.
            AppRun.StopServer();
            // Counts every request except the login; Interlocked keeps the count right when the
            // server handles requests on several threads.
            int keys = 0;
            AppRun.StartServer(async (context, next) =>
            {
                // The login path is tested first, so login requests never raise the count. Every
                // login request hangs, but among the others only the first hangs, because
                // Increment returns the new value and only the first call returns 1.
                if (context.Request.Path == "/login/" || Interlocked.Increment(ref keys) == 1)
                {
                    // Waits until the app gives up and aborts the request. ContinueWith absorbs
                    // the cancellation so the middleware ends without throwing, and the return
                    // skips next(), so no answer is ever sent.
                    await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { });
                    return;
                }
                await next();
            });
            using (var run = new AppRun(keepSession: true))
            {
                try
                {
                    // Each wait covers a full request timeout, because the hanging request only
                    // fails when it times out.
                    run.WaitForAlert();
                    Assert.Contains("page: BlankPage", run.Screen);
                    Assert.Contains("[Retry]", run.Screen);
                    run.Do("answer Retry");
                    run.WaitForAlert();
                    Assert.Contains("[Retry]", run.Screen);
                    // A timeout must leave the session file in place, just as the refused
                    // connection did.
                    Assert.True(File.Exists(AppRun.SessionFile));
                }
                finally
                {
                    // The new server binds the same AuthUrl, so the hanging one is stopped first.
                    AppRun.StopServer();
                    AppRun.StartServer();
                }
            }
        }

        /// <summary>
        /// Each row gives a link number, the page colour, the shop's lang parameter, two label
        /// texts and the expected web view title.
        /// </summary>
        [Theory]
        [InlineData(1, "#E60012", "lang=ja", "最寄りの店舗", "ログイン", "ウェブショップ")]
        [InlineData(2, "#131A43", "lang=en", "Nearest Stores", "Log In", "Web Shop")]
        [InlineData(3, "#F1C103", "lang=zh", "最近的商店", "登陆", "网上商店")]
        public void A_start_page_link_opens_the_shop_in_its_language(int link, string colour, string language, string nearest, string logIn, string title)
        {
            using var run = new AppRun();
            run.Do($"link {link}");
            Assert.Contains($"page: Page_G010 {colour}", run.Screen);
            Assert.Contains($"web: https://order.shop.example/app/indexpage?dispAdult=0&{language}\n", run.Screen);
            Assert.Contains($"label: {nearest}\n", run.Screen);
            Assert.Contains($"label: {logIn}\n", run.Screen);
            // The title is read from the app's service instance, because it does not appear on the
            // printed screen.
            Assert.Equal(title, Service.Instance.webview_title);
        }

        /// <summary>
        /// The five rows cover a shop page kept in the web view, a login page sent back to the
        /// English start page, and three URLs that leave the web view: the main site, a PDF and a
        /// foreign host.
        /// </summary>
        [Theory]
        [InlineData("https://order.shop.example/app/item/1", "web: https://order.shop.example/app/item/1\n")]
        [InlineData("https://my.shop.example/customer/login/", "web: " + ShopUrlEn + "\n")]
        [InlineData("https://www.shop.example/news", "browser: https://www.shop.example/news\n")]
        [InlineData("https://files.example/catalogue.pdf", "pdf viewer: https://files.example/catalogue.pdf\n")]
        [InlineData("https://other.example/", "external browser: https://other.example/\n")]
        public void The_shop_routes_each_kind_of_url(string url, string expected)
        {
            using var run = new AppRun();
            // Puts a shop page in the web view first, so the navigation under test starts from
            // inside the shop.
            run.Do("link 2", "go https://order.shop.example/app/start");
            // Do returns only what this one command printed, so the expected line cannot come from
            // the earlier setup.
            Assert.Contains(expected, run.Do($"go {url}"));
            // No route may leave the loading popup on screen.
            Assert.DoesNotContain("(loading", run.Screen);
        }

        [Fact]
        public void The_shop_loads_local_content_without_the_loading_popup()
        {
            using var run = new AppRun();
            run.Do("link 2");
            // Builds a path under the app's local content folder instead of a web address.
            string local = Service.localContentPath + "/top/index.html";
            string output = run.Do($"go {local}");
            Assert.Contains($"web: {local}\n", run.Screen);
            // The popup must not appear at any point during the navigation, not just be gone at
            // the end.
            Assert.DoesNotContain("Page_P010", output);
        }

        [Fact]
        public void Back_goes_through_the_web_history_then_to_the_start_page()
        {
            using var run = new AppRun();
            // The back-button image takes the web view to its previous page, and the shop start
            // page is the only earlier page here.
            run.Do("link 2", "go https://order.shop.example/app/item/1", "tap button_back.png");
            Assert.Contains($"web: {ShopUrlEn}\n", run.Screen);
            // With no web history left, back leaves the shop for the start page.
            run.Do("back");
            Assert.Contains("page: Page_C011", run.Screen);
        }

        [Fact]
        public void The_loading_popup_shows_while_a_page_loads_and_a_tap_closes_it()
        {
            using var run = new AppRun();
            run.Do("link 2");
            string output = run.Do("go https://order.shop.example/app/item/1");
            // The later searches start from this position, so the popup and the re-enabled screen
            // sleep must both come after screen sleep was disabled.
            int shown = output.IndexOf("screen sleep: disabled");
            Assert.True(shown >= 0);
            Assert.True(output.IndexOf("popup: Page_P010", shown) > shown);
            Assert.True(output.IndexOf("screen sleep: enabled", shown) > shown);
            Assert.DoesNotContain("Page_P010", run.Screen);

            // Offline, the navigation is cancelled and the popup stays until it is tapped.
            run.Do("network none", "go https://order.shop.example/app/item/2", "answer OK");
            // The offline alert has been answered, yet the popup is still on screen.
            Assert.Contains("popup: Page_P010", run.Screen);
            // Tapping the popup closes it and turns screen sleep back on.
            Assert.Contains("screen sleep: enabled", run.Do("tap page"));
            Assert.DoesNotContain("Page_P010", run.Screen);
        }

        [Fact]
        public void Nearest_stores_lists_the_two_nearest_and_opens_the_map()
        {
            using var run = new AppRun();
            run.Do("link 2", "tap Nearest Stores");
            // With DEVICE_LOCATION unset, the device returns no location.
            Assert.Contains("The location service is currently unavailable.", run.Screen);
            run.Do("answer OK");

            // The device parses "lat,lon" with the invariant culture; this is the Shinjuku point
            // used in RuleTests.
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", "35.69,139.70");
            run.Do("tap Nearest Stores");
            // The 3.2 km agrees with the nearest-shop distance of 3150 to 3250 that RuleTests
            // checks for the same point.
            Assert.Contains("alert: Your Nearest Stores\n  The Shibuya Store: approx. 3.2 km\n  The Nakano Store: approx. 3.8 km\n", run.Screen);
            run.Do("answer OK");
            Assert.Contains("Would you like to see your nearest store on a map?", run.Screen);
            // Answering Yes sends the nearest shop's name and coordinates to the map, which prints
            // them with the invariant culture.
            Assert.Contains("map: Brivebex The Shibuya Store at 35.661358, 139.697442", run.Do("answer Yes"));
        }

        [Fact]
        public void Log_in_needs_both_fields_refuses_a_wrong_password_and_stores_the_session()
        {
            using var run = new AppRun();
            run.Do("link 2", "tap Log In", "type Username or Email Address = alice");
            // The button stays disabled until both fields hold text.
            Assert.Contains("button: Log In (disabled)", run.Screen);
            run.Do("type Password = wrong", "tap Log In");
            Assert.Contains("did not match our records", run.Screen);
            run.Do("answer OK");
            // After a wrong password, the login popup stays open for another try.
            Assert.Contains("popup: LoginPage", run.Screen);

            run.Do("type Password = wonderland1", "tap Log In");
            Assert.DoesNotContain("LoginPage", run.Screen);
            Assert.Contains("label: Log Out", run.Screen);
            Assert.Contains("cookies: belmeren_session=", run.Screen);
            Assert.True(File.Exists(AppRun.SessionFile));
        }

        [Fact]
        public void The_login_popup_closes_and_sends_a_forgotten_password_to_the_browser()
        {
            using var run = new AppRun();
            run.Do("link 2", "tap Log In", "tap button_close.png");
            Assert.DoesNotContain("LoginPage", run.Screen);
            run.Do("tap Log In");
            // The reset link carries lc=en to match the English page, and following it closes the
            // popup.
            Assert.Contains("browser: https://my.webshop.example/customer/resetpswd/?lc=en", run.Do("tap Forgot your password?"));
            Assert.DoesNotContain("LoginPage", run.Screen);
        }

        [Fact]
        public void Log_out_is_refused_on_the_cart_and_done_when_confirmed()
        {
            using var run = new AppRun();
            run.LogIn();
            // Log-out is refused while the web view is on the cart host.
            run.Do("go https://cart.webshop.example/cart/1", "tap Log Out");
            Assert.Contains("You cannot log out while viewing the shopping cart.", run.Screen);
            run.Do("answer OK", "go https://order.shop.example/app/item/1", "tap Log Out");
            Assert.Contains("Are you sure you want to log out?\n  [Yes] [No]", run.Screen);
            run.Do("answer Yes");
            Assert.Contains("label: Log In", run.Screen);
            Assert.Contains("cookies: none", run.Screen);
            // Confirming clears the cookies and deletes the session file, so the next run starts
            // logged out.
            Assert.False(File.Exists(AppRun.SessionFile));
        }

        [Fact]
        public void Offline_a_start_page_link_and_a_shop_navigation_give_the_offline_alert()
        {
            using var run = new AppRun();
            run.Do("network none", "link 2");
            // Offline, the link still leaves the start page in place and raises the offline alert.
            Assert.Contains("page: Page_C011", run.Screen);
            Assert.Contains("The Internet connection appears to be offline.\n  [OK]", run.Screen);
            run.Do("answer OK");

            // Network access is turned back on so the shop page can load, then cut again before
            // the navigation under test.
            run.Do("network internet", "link 2", "network none", "go https://order.shop.example/app/item/1");
            Assert.Contains($"web: {ShopUrlEn}\n", run.Screen);
            Assert.Contains("The Internet connection appears to be offline.\n  [OK]", run.Screen);
        }
    }
}
