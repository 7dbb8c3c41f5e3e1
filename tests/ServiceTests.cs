/*
 * Checks which URLs Service.AllowWebViewUrl lets the web view load.
 */
using Xunit;

namespace BelmeRen.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Subdomains of the image host pass, but a host that only ends in its name does not; a
        /// listed host with an unlisted path, another scheme, a relative path and null are refused.
        /// </summary>
        [Theory]
        [InlineData("https://order.shop.example/app/indexpage", true)]
        [InlineData("http://img.shop.example/a.png", true)]
        [InlineData("https://a.img.shop.example/a.png", true)]
        [InlineData("https://evilimg.shop.example/a.png", false)]
        [InlineData("https://my.shop.example/customer/orders", true)]
        [InlineData("https://my.shop.example/pre/", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("/customer", false)]
        [InlineData(null, false)]
        public void AllowWebViewUrl_admits_only_web_urls_on_the_listed_hosts_and_paths(string url, bool allowed)
        {
            Assert.Equal(allowed, Service.AllowWebViewUrl(url));
        }
    }
}
