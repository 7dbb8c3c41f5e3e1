/*
 * Contract for asynchronously applying a set of cookies and removing them.
 */
using System.Net;
using System.Threading.Tasks;

namespace BelmeRen.Services
{
    public interface ICookieService
    {
        Task SetCookiesAsync(CookieCollection cookies_);

        Task RemoveCookiesAsync();
    }
}
