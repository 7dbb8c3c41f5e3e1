/*
 * Holds the app's cookies as one CookieContainer. Setting cookies swaps in a new container that
 * holds only the given ones, and removing swaps in an empty one. Both return an already finished
 * task.
 */
using System.Net;
using System.Threading.Tasks;
using BelmeRen.Services;

namespace BelmeRen.Host
{
    /// <summary>
    /// The web view's cookie store.
    /// </summary>
    public class CookieStore : ICookieService
    {
        public CookieContainer Container { get; private set; } = new CookieContainer();

        public Task SetCookiesAsync(CookieCollection cookies_)
        {
            var container = new CookieContainer();
            container.Add(cookies_);
            Container = container;
            return Task.CompletedTask;
        }

        public Task RemoveCookiesAsync()
        {
            Container = new CookieContainer();
            return Task.CompletedTask;
        }
    }
}
