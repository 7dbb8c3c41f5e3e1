/*
 * Tests the rules directly instead of through phone commands: the shop collection's distance
 * ordering and its handling of a missing position, cookie parsing, and the text catalogues'
 * culture check. Only the cookie test creates an AppRun, to reset the static cookie container and
 * read the phone's cookies.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BelmeRen.Models;
using BelmeRen.Services;
using Xamarin.Essentials;
using Xunit;

namespace BelmeRen.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Shop names are asked for in en-GB, since en-US is refused by the catalogues.
        /// </summary>
        private static readonly CultureInfo English = new CultureInfo("en-GB");
        private static readonly Location Shinjuku = new Location(35.69, 139.70);

        [Fact]
        public async Task The_shop_collection_finds_the_nearest_the_farthest_and_the_order_by_distance()
        {
            Assert.Equal("The Shibuya Store", BrivebexShopCollection.GetNearestShop(Shinjuku).GetShopName(English));
            Assert.Equal("The Fukuoka Store", BrivebexShopCollection.GetFarthestShop(Shinjuku).GetShopName(English));
            var ordered = BrivebexShopCollection.GetShopsOrderedByDistance(Shinjuku);
            // All 14 shops are returned, with none dropped for being far away.
            Assert.Equal(14, ordered.Count);
            Assert.Equal(new[] { "The Shibuya Store", "The Nakano Store" }, ordered.Take(2).Select(shop => shop.GetShopName(English)));
            // OrderBy is a stable sort, so the list equals its own sorted copy only if it is
            // already in ascending order of Distance.
            Assert.Equal(ordered.OrderBy(shop => shop.Distance), ordered);
            Assert.InRange(ordered[0].Distance, 3150, 3250);

            // The async variants are checked from a second point, where the nearest shop, the
            // farthest shop and the runner-up all differ from Shinjuku's results.
            var sapporo = new Location(43.06, 141.35);
            Assert.Equal("The Sapporo Store", (await BrivebexShopCollection.GetNearestShopAsync(sapporo)).GetShopName(English));
            Assert.Equal("The Fukuoka Store", (await BrivebexShopCollection.GetFarthestShopAsync(sapporo)).GetShopName(English));
            Assert.Equal("The Utsunomiya Store", (await BrivebexShopCollection.GetShopsOrderedByDistanceAsync(sapporo))[1].GetShopName(English));
        }

        [Fact]
        public async Task The_shop_collection_gives_nothing_without_a_position()
        {
            // A null location gives null from every variant, with no exception and no empty list.
            Assert.Null(BrivebexShopCollection.GetNearestShop(null));
            Assert.Null(BrivebexShopCollection.GetFarthestShop(null));
            Assert.Null(BrivebexShopCollection.GetShopsOrderedByDistance(null));
            Assert.Null(await BrivebexShopCollection.GetNearestShopAsync(null));
            Assert.Null(await BrivebexShopCollection.GetFarthestShopAsync(null));
            Assert.Null(await BrivebexShopCollection.GetShopsOrderedByDistanceAsync(null));
        }

        [Fact]
        public async Task The_cookie_service_reads_set_cookie_headers_and_drops_expired_cookies()
        {
            // The run resets the static cookie container, so cookies left by earlier tests do not
            // show up in the header.
            using var run = new AppRun();
            var shop = new Uri("https://order.shop.example/");
            var response = new HttpResponseMessage();
            response.Headers.Add("Set-Cookie", "long=1; path=/; expires=Tue, 14-Dec-2100 10:00:00 GMT; domain=.shop.example");
            // The cookie with a two-digit year is still expected in the header, so it is not
            // treated as expired.
            response.Headers.Add("Set-Cookie", "short=2; path=/; expires=Tue, 14-Dec-99 10:00:00 GMT; domain=shop.example");
            response.Headers.Add("Set-Cookie", "lasting=3; path=/; domain=.shop.example");
            response.Headers.Add("Set-Cookie", "stale=4; path=/; expires=Thu, 01-Jan-1970 00:00:00 GMT; domain=.shop.example");
            // The date with spaces instead of dashes is accepted as well.
            response.Headers.Add("Set-Cookie", "spaced=5; path=/; expires=Tue, 14 Dec 2100 10:00:00 GMT; domain=.shop.example");
            response.Headers.Add("Set-Cookie", "flagged=6; path=/; domain=.shop.example; secure; HttpOnly");
            await CookieService.SetCookiesAsync(response);
            // The header lists the cookies in the order they were set and leaves out only the one
            // that expired in 1970.
            Assert.Equal("long=1; short=2; lasting=3; spaced=5; flagged=6", run.Phone.Cookies.Container.GetCookieHeader(shop));

            response = new HttpResponseMessage();
            // Setting an existing cookie again with a past expiry removes it.
            response.Headers.Add("Set-Cookie", "long=1; path=/; expires=Thu, 01-Jan-1970 00:00:00 GMT; domain=.shop.example");
            await CookieService.SetCookiesAsync(response);
            Assert.Equal("short=2; lasting=3; spaced=5; flagged=6", run.Phone.Cookies.Container.GetCookieHeader(shop));
        }

        [Fact]
        public void The_text_catalogues_refuse_an_unsupported_culture()
        {
            // Only this English culture is refused, and each of the five catalogues throws its own
            // InvalidCultureException.
            var american = new CultureInfo("en-US");
            Assert.Throws<GlobalizationService.InvalidCultureException>(() => GlobalizationService.LoginPage.FromCultureInfo(american));
            Assert.Throws<GlobalizationService.InvalidCultureException>(() => GlobalizationService.Footer.FromCultureInfo(american));
            Assert.Throws<GlobalizationService.InvalidCultureException>(() => GlobalizationService.NearestStores.FromCultureInfo(american));
            Assert.Throws<GlobalizationService.InvalidCultureException>(() => GlobalizationService.Update.FromCultureInfo(american));
            Assert.Throws<GlobalizationService.InvalidCultureException>(() => GlobalizationService.NetworkConnection.FromCultureInfo(american));
        }
    }
}
