/*
 * Drives the app from text commands and prints its screen as text. Start installs the platform
 * services and dependencies, then builds the app and sends its start on the MainLoop. Each later
 * command goes through Do, and, like Start, is posted to the loop and run until the app settles,
 * with Render after every piece of work. A command finds its target by StyleId, shown text or
 * placeholder in the visible tree of the top popup or the page. Alerts raised by pages queue in a
 * list: the first is printed and waits for an answer, and a waiting alert counts as settled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelmeRen.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BelmeRen.Host
{
    /// <summary>
    /// The stand-in phone: starts the app as a platform head does, shows its screen in text
    /// whenever it changes, and takes a person's taps, typing and keys as commands.
    /// </summary>
    public class Phone
    {
        /// <summary>
        /// Enable lays out every page and popup to this 360 by 640 rectangle, so views have sizes
        /// before they are described or tapped.
        /// </summary>
        private static readonly Rectangle ScreenBounds = new Rectangle(0, 0, 360, 640);
        /// <summary>
        /// This bounds each Run: if work keeps arriving or operations stay open for 30 seconds,
        /// RunUntilSettled returns anyway and the caller goes on.
        /// </summary>
        private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// All app work runs here, and PlatformServices makes this loop the target of
        /// BeginInvokeOnMainThread.
        /// </summary>
        private readonly MainLoop _loop = new MainLoop();
        /// <summary>
        /// Alerts are kept in arrival order. Only the first is printed and answered, and while any
        /// is held the loop treats the app as settled, because the page is awaiting an answer.
        /// </summary>
        private readonly List<AlertArguments> _alerts = new List<AlertArguments>();
        /// <summary>
        /// There is one renderer per WebView of the shown page, rebuilt by Show. The go and link
        /// commands use only the first.
        /// </summary>
        private readonly List<WebViewRenderer> _renderers = new List<WebViewRenderer>();
        /// <summary>
        /// This is the page that last got SendAppearing, so Show can send it SendDisappearing
        /// before replacing it.
        /// </summary>
        private Page _shown;

        /// <summary>
        /// This is null until the first Run in Start constructs the app.
        /// </summary>
        public App App { get; private set; }

        public CookieStore Cookies { get; } = new CookieStore();

        /// <summary>
        /// The screen as last printed.
        /// </summary>
        public string Screen { get; private set; }

        /// <summary>
        /// Returns false when BaseConstruct rejects this machine's name, before any app object
        /// exists. Device.PlatformServices and both DependencyService registrations are set before
        /// App is constructed inside Run.
        /// </summary>
        public bool Start()
        {
            Device.PlatformServices = new PlatformServices(_loop);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<ICookieService>(Cookies);
            // Passing the Create option makes the local application data folder exist before
            // anything, such as CryptographyService's key file, is written there.
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            // The local content path is the base directory as a file URI with its trailing slash
            // removed. Links compares page URLs against it.
            var service = new HostService(new Uri(AppContext.BaseDirectory).AbsoluteUri.TrimEnd('/'));
            if (!service.BaseConstruct(Environment.MachineName))
            {
                Console.WriteLine("The app does not run on this device.");
                return false;
            }
            // Alerts from any page are collected here instead of being shown. Render prints the
            // first one and Answer resolves it.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => _alerts.Add(alert));
            // Building the app inside Run makes its constructor, and any awaits it starts, run on
            // the loop with MainLoop as the synchronization context.
            Run(() =>
            {
                App = new App();
                // Assigning MainPage later runs Show again, so the new page is enabled, laid out
                // and given renderers.
                App.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                    {
                        Show(App.MainPage);
                    }
                };
                // The handler catches only later changes, so the page set by the constructor is
                // shown here.
                Show(App.MainPage);
                Render();
                // SendStart is posted, not called, so it runs as its own piece of work after the
                // first screen has been printed by Render.
                _loop.Post(_ => App.SendStart(), null);
            });
            return true;
        }

        /// <summary>
        /// Carries out one command, then waits until the app has settled.
        /// </summary>
        public void Do(string command)
        {
            // The command is split at the first space only, so the argument keeps its inner
            // spaces. For example, "type User name = ann" gives "type" and "User name = ann".
            string[] words = command.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            Run(() =>
            {
                switch (words[0])
                {
                    case "tap":
                        Tap(argument);
                        break;
                    case "type":
                        // Text before the first '=' is the placeholder and the rest is the value,
                        // so "Password = a=b" fills "Password" with "a=b". With no '=', IndexOf
                        // gives -1, so the placeholder is empty and the whole argument becomes the
                        // value.
                        int equals = argument.IndexOf('=');
                        Fill(argument.Substring(0, Math.Max(equals, 0)).Trim(), argument.Substring(equals + 1).Trim());
                        break;
                    case "link":
                        // A number that does not parse becomes 0, which FollowLink rejects.
                        FollowLink(int.TryParse(argument, out int number) ? number : 0);
                        break;
                    case "go":
                        // With no web view on the shown page, this command does nothing.
                        _renderers.FirstOrDefault()?.Load(argument, WebNavigationEvent.NewPage);
                        break;
                    case "back":
                        App.MainPage.SendBackButtonPressed();
                        break;
                    case "answer":
                        Answer(argument);
                        break;
                    // Only "none" and "internet" are accepted; any other value falls to the
                    // unknown-command message.
                    case "network" when argument == "none" || argument == "internet":
                        Environment.SetEnvironmentVariable("DEVICE_NETWORK", argument);
                        break;
                    default:
                        Console.WriteLine($"unknown command: {command}");
                        break;
                }
            });
        }

        /// <summary>
        /// The action runs on this thread with MainLoop as context. The call returns when the queue
        /// is quiet and either no async void operation is running or an alert is pending, or when
        /// the timeout passes.
        /// </summary>
        private void Run(Action action)
        {
            _loop.Post(_ => action(), null);
            _loop.RunUntilSettled(Render, () => _alerts.Count > 0, SettleTimeout);
        }

        /// <summary>
        /// Old renderers are detached and the old page gets Disappearing. The new page is then
        /// enabled and laid out before Appearing, and it gets a renderer for every WebView, hidden
        /// ones included.
        /// </summary>
        private void Show(Page page)
        {
            _renderers.ForEach(renderer => renderer.Detach());
            _renderers.Clear();
            _shown?.SendDisappearing();
            _shown = page;
            Enable(page);
            page.SendAppearing();
            _renderers.AddRange(Descendants(page).OfType<WebView>().Select(webView => new WebViewRenderer(webView, _loop)));
        }

        /// <summary>
        /// What a renderer does when it takes an element: the element is platform-enabled, and a
        /// page is laid out to the screen.
        /// </summary>
        private static void Enable(Page page)
        {
            // Hidden elements are enabled too, so an element that becomes visible later is already
            // enabled.
            foreach (VisualElement element in Descendants(page).OfType<VisualElement>())
            {
                element.IsPlatformEnabled = true;
            }
            page.Layout(ScreenBounds);
        }

        /// <summary>
        /// The element and its descendants; when visibleOnly, leaving out what is hidden and all that it holds.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element element, bool visibleOnly = false)
        {
            // The root itself is checked, so an invisible page or popup yields nothing at all.
            if (visibleOnly && element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            // The walk is pre-order: a parent comes before its children, and earlier children's
            // subtrees come before later ones. This order is what FirstOrDefault picks from in Tap
            // and Fill.
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                foreach (Element descendant in Descendants(child, visibleOnly))
                {
                    yield return descendant;
                }
            }
        }

        private static IEnumerable<Element> Ancestors(Element element)
        {
            // Starts with the element itself and climbs Parent to the root; a null element yields
            // nothing.
            for (Element e = element; e != null; e = e.Parent)
            {
                yield return e;
            }
        }

        /// <summary>
        /// Commands act on the top popup, or on the page when none is open.
        /// </summary>
        private Element Front => (Element)PopupNavigation.Instance.PopupStack.LastOrDefault() ?? App.MainPage;

        /// <summary>
        /// Finds the first visible element whose StyleId or shown text equals the argument. A
        /// Button is clicked only when enabled. Any other element is tapped through the nearest
        /// TapGestureRecognizer on itself or an ancestor View, so tapping a label inside a tappable
        /// layout fires the layout's gesture.
        /// </summary>
        private void Tap(string text)
        {
            Element target = Descendants(Front, visibleOnly: true).FirstOrDefault(e => e.StyleId == text || TextOf(e) == text);
            if (target is Button button)
            {
                if (button.IsEnabled)
                {
                    ((IButtonController)button).SendClicked();
                }
                else
                {
                    Console.WriteLine($"disabled: {text}");
                }
                return;
            }
            // When nothing matched, target is null and Ancestors yields nothing, so the "nothing
            // to tap" message is printed.
            foreach (View view in Ancestors(target).OfType<View>())
            {
                // Only the first tap recognizer of the nearest view that has one fires;
                // recognizers higher up are not reached.
                TapGestureRecognizer gesture = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (gesture != null)
                {
                    gesture.SendTapped(view);
                    return;
                }
            }
            Console.WriteLine($"nothing to tap: {text}");
        }

        private void Fill(string placeholder, string text)
        {
            // The placeholder must match exactly. When two visible entries share one, the earlier
            // one in the walk is filled.
            Entry entry = Descendants(Front, visibleOnly: true).OfType<Entry>().FirstOrDefault(e => e.Placeholder == placeholder);
            if (entry == null)
            {
                Console.WriteLine($"no entry: {placeholder}");
                return;
            }
            entry.Text = text;
        }

        private void FollowLink(int number)
        {
            // Links are numbered from 1 in the order DescribeWeb prints them. With no renderer the
            // list is empty, so every number is rejected before Load is reached.
            WebViewRenderer renderer = _renderers.FirstOrDefault();
            var links = Links(renderer?.Url).ToList();
            if (number < 1 || number > links.Count)
            {
                Console.WriteLine($"no link {number}");
                return;
            }
            renderer.Load(links[number - 1].Url, WebNavigationEvent.NewPage);
        }

        private void Answer(string button)
        {
            // Only the first pending alert can be answered, and the argument must equal its Accept
            // or Cancel text exactly.
            AlertArguments alert = _alerts.FirstOrDefault();
            if (alert == null || (button != alert.Accept && button != alert.Cancel))
            {
                Console.WriteLine($"no such button: {button}");
                return;
            }
            // The alert is removed before its result is set, so the list no longer holds it when
            // the awaiting code resumes. Accept gives true, Cancel gives false, and identical
            // texts count as Accept.
            _alerts.RemoveAt(0);
            alert.SetResult(button == alert.Accept);
        }

        /// <summary>
        /// The links of a local page, as the web view would show them.
        /// </summary>
        private static IEnumerable<(string Text, string Url)> Links(string url)
        {
            // Only URLs under the local content path that name an existing file are read. Web
            // pages and missing files give no links.
            if (url == null || !url.StartsWith(Service.localContentPath) || !File.Exists(new Uri(url).LocalPath))
            {
                yield break;
            }
            // Only anchors written exactly as an a tag with a single double-quoted href and plain
            // text inside are found. Other attributes, single quotes or nested tags do not match.
            foreach (Match link in Regex.Matches(File.ReadAllText(new Uri(url).LocalPath), "<a href=\"([^\"]*)\">([^<]*)</a>"))
            {
                yield return (link.Groups[2].Value, new Uri(new Uri(url), link.Groups[1].Value).AbsoluteUri);
            }
        }

        /// <summary>
        /// For an Image, the text is the file name of a FileImageSource, so such an image can be
        /// tapped by its file name; other sources give null.
        /// </summary>
        private static string TextOf(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.Text;
                case Button button:
                    return button.Text;
                case Image image:
                    return (image.Source as FileImageSource)?.File;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Prints the screen when it has changed since it was last printed.
        /// </summary>
        private void Render()
        {
            // The whole screen is rebuilt on every call, which happens after each piece of loop
            // work.
            var screen = new StringBuilder();
            Describe(App.MainPage, "page", screen);
            foreach (PopupPage popup in PopupNavigation.Instance.PopupStack)
            {
                // A popup pushed by the app never passes through Show, so it is enabled and laid
                // out here the first time it appears.
                if (!popup.IsPlatformEnabled)
                {
                    Enable(popup);
                }
                Describe(popup, "popup", screen);
            }
            AlertArguments alert = _alerts.FirstOrDefault();
            if (alert != null)
            {
                screen.AppendLine($"alert: {alert.Title}");
                // Message lines after the first are indented under the title, and trailing
                // whitespace is dropped.
                screen.AppendLine($"  {alert.Message?.TrimEnd().Replace("\n", "\n  ")}");
                // Accept is listed before Cancel, and a null button is left out.
                screen.AppendLine("  " + string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $"[{b}]")));
            }
            // Comparing with the last print keeps repeated renders silent, so a command that
            // changes nothing prints nothing.
            if (screen.ToString() != Screen)
            {
                Screen = screen.ToString();
                Console.WriteLine(Screen);
            }
        }

        private void Describe(Page page, string kind, StringBuilder screen)
        {
            screen.AppendLine($"{kind}: {page.GetType().Name}" + (page.BackgroundColor == Color.Default ? "" : " " + Hex(page.BackgroundColor)));
            foreach (Element element in Descendants(page, visibleOnly: true))
            {
                switch (element)
                {
                    case Entry entry:
                        // A password entry shows one asterisk per character, so "abc" prints as
                        // "***" with "(password)". A null Text prints as empty quotes.
                        screen.AppendLine($"  entry: {entry.Placeholder} = \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"" + (entry.IsPassword ? " (password)" : ""));
                        break;
                    case Button button:
                        screen.AppendLine($"  button: {button.Text}" + (button.IsEnabled ? "" : " (disabled)"));
                        break;
                    // A stopped indicator falls to the default case, where TextOf gives null, so
                    // nothing is printed for it.
                    case ActivityIndicator indicator when indicator.IsRunning:
                        screen.AppendLine("  spinner");
                        break;
                    case WebView webView:
                        // This looks up the renderer that Show made for this web view. A web view
                        // in a popup has none, so DescribeWeb prints nothing for it.
                        DescribeWeb(_renderers.FirstOrDefault(r => r.WebView == webView), screen);
                        break;
                    default:
                        string text = TextOf(element);
                        if (!string.IsNullOrEmpty(text))
                        {
                            // An element with text is printed under its lowercased type name, for
                            // example "label: Hello".
                            screen.AppendLine($"  {element.GetType().Name.ToLowerInvariant()}: {text}");
                        }
                        break;
                }
            }
        }

        private void DescribeWeb(WebViewRenderer renderer, StringBuilder screen)
        {
            if (renderer == null)
            {
                return;
            }
            // A null Url means nothing has loaded yet and shows as "blank"; Loading, when set,
            // follows in parentheses.
            screen.AppendLine($"  web: {renderer.Url ?? "blank"}" + (renderer.Loading == null ? "" : $" (loading {renderer.Loading})"));
            // Only URLs starting with "http" get a cookie line. GetCookieHeader gives the
            // name=value pairs the container would send to that URL, joined by "; ".
            if (renderer.Url != null && renderer.Url.StartsWith("http"))
            {
                string cookies = Cookies.Container.GetCookieHeader(new Uri(renderer.Url));
                screen.AppendLine($"  cookies: {(cookies.Length == 0 ? "none" : cookies)}");
            }
            // Counting from 1 matches the numbers FollowLink accepts.
            int number = 0;
            foreach ((string text, string url) in Links(renderer.Url))
            {
                screen.AppendLine($"  link {++number}: {text} ({url})");
            }
        }

        private static string Hex(Color color)
        {
            // Each channel, from 0 to 1, is scaled to 255, rounded and written as two hex digits.
            // For example, R 1, G 0.5 and B 0 give 255, 127.5 rounded to even 128, and 0, which is
            // #FF8000.
            return $"#{(int)Math.Round(color.R * 255):X2}{(int)Math.Round(color.G * 255):X2}{(int)Math.Round(color.B * 255):X2}";
        }
    }
}
