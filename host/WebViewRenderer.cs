/*
 * Simulates a web view's renderer on the host. Source changes, GoBack requests and Reload requests
 * all go through Load. Load raises Navigating at once and finishes the navigation in work posted
 * to the main loop. Each load or source request takes a new number from _generation. Posted work
 * runs only if its number is still the latest and the renderer is still attached, so later
 * requests and Detach void earlier ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace BelmeRen.Host
{
    /// <summary>
    /// What a platform's renderer does for a web view, with nothing fetched: loading a URL raises
    /// Navigating; unless it is cancelled, the URL becomes the current page, joins the history and
    /// Navigated is raised on the next turn of the main loop. A newer load drops an older one that
    /// has not finished.
    /// </summary>
    public class WebViewRenderer
    {
        private readonly WebView _webView;
        private readonly MainLoop _loop;
        private readonly List<string> _history = new List<string>();
        private int _generation;
        private bool _attached = true;

        public WebViewRenderer(WebView webView, MainLoop loop)
        {
            _webView = webView;
            _loop = loop;
            _webView.PropertyChanged += OnPropertyChanged;
            Controller.GoBackRequested += OnGoBackRequested;
            Controller.ReloadRequested += OnReloadRequested;
            // A Source set before the renderer exists is loaded on the next turn of the loop, not
            // during construction.
            RequestSource();
        }

        public WebView WebView => _webView;

        /// <summary>
        /// The page shown, or null before the first load.
        /// </summary>
        public string Url => _history.Count > 0 ? _history[_history.Count - 1] : null;

        /// <summary>
        /// The page being loaded, or null.
        /// </summary>
        public string Loading { get; private set; }

        private IWebViewController Controller => _webView;

        public void Detach()
        {
            _attached = false;
            _webView.PropertyChanged -= OnPropertyChanged;
            Controller.GoBackRequested -= OnGoBackRequested;
            Controller.ReloadRequested -= OnReloadRequested;
        }

        public void Load(string url, WebNavigationEvent navigationEvent)
        {
            int generation = ++_generation;
            // Any earlier pending load is voided by the new number, so nothing counts as loading
            // until this one survives Navigating.
            Loading = null;
            var source = new UrlWebViewSource { Url = url };
            var navigating = new WebNavigatingEventArgs(navigationEvent, source, url);
            Controller.SendNavigating(navigating);
            // A Navigating handler may cancel, set a new Source or start another load. The last
            // two bump _generation, so this load gives way to them.
            if (navigating.Cancel || generation != _generation || !_attached)
            {
                return;
            }
            Loading = url;
            _loop.Post(_ =>
            {
                if (generation != _generation || !_attached)
                {
                    return;
                }
                Loading = null;
                // Back drops the current page. From history [a, b], loading a with Back leaves
                // [a], and Url is a again. Refresh leaves the history unchanged.
                if (navigationEvent == WebNavigationEvent.Back)
                {
                    _history.RemoveAt(_history.Count - 1);
                }
                else if (navigationEvent == WebNavigationEvent.NewPage)
                {
                    _history.Add(url);
                }
                Controller.CanGoBack = _history.Count > 1;
                Controller.SendNavigated(new WebNavigatedEventArgs(navigationEvent, source, url, WebNavigationResult.Success));
            }, null);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
            {
                RequestSource();
            }
        }

        private void RequestSource()
        {
            if (_webView.Source is UrlWebViewSource source)
            {
                // Setting Source also voids a load that is still pending, even one already past
                // Navigating.
                int generation = ++_generation;
                _loop.Post(_ =>
                {
                    if (generation == _generation && _attached)
                    {
                        Load(source.Url, WebNavigationEvent.NewPage);
                    }
                }, null);
            }
        }

        private void OnGoBackRequested(object sender, EventArgs e)
        {
            // Going back needs a page before the current one; with one page or none, the request
            // is ignored.
            if (_history.Count > 1)
            {
                Load(_history[_history.Count - 2], WebNavigationEvent.Back);
            }
        }

        private void OnReloadRequested(object sender, EventArgs e)
        {
            if (Url != null)
            {
                Load(Url, WebNavigationEvent.Refresh);
            }
        }
    }
}
