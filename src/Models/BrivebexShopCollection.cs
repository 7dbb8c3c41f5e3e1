/*
 * Keeps a fixed in-memory list of 14 BrivebexShop entries, each pairing a three-language name with
 * a Location, and answers nearest, farthest and distance-ordered queries for a caller's location.
 * Every query first writes the location into the static BrivebexShop.Present and then reads each
 * shop's Distance, so that assignment must come before the read and Present is shared by all
 * callers. The Async variants do the same work inside Task.Run and return the captured result
 * after the await. A null location gives null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BelmeRen.Models
{
    /// <summary>
    /// Static, so the shop list is built once, on first use, by the static constructor and then
    /// shared by every caller.
    /// </summary>
    public static class BrivebexShopCollection
    {
        #region static Collection

        /// <summary>
        /// Private and getter-only, so after the static constructor no shown code adds or removes
        /// entries; list order is registration order, which decides ties in every query below.
        /// </summary>
        static IList<BrivebexShop> Shops { get; }

        #endregion


        #region constructor section

        static BrivebexShopCollection()
        {
            // Created before any Add so the registrations have a list to fill; the insertion order
            // here becomes the tie-break order for nearest, farthest and sorted results.
            Shops = new List<BrivebexShop>();

            // 各店舗データの登録
            // 中野店
            Shops.Add(new BrivebexShop(new BrivebexShopName("中野店", "The Nakano Store", "中野总店"),
                                                              new Location(35.709236, 139.665764)));

            // 那由多 (池袋)
            Shops.Add(new BrivebexShop(new BrivebexShopName("那由多 (池袋)", "Nayuta (Ikebukuro)", "那由多 (池袋)"),
                                                              new Location(35.730832, 139.712384)));

            // ラララ (池袋)
            Shops.Add(new BrivebexShop(new BrivebexShopName("ラララ (池袋)", "LaLaLa (Ikebukuro)", "池袋店"),
                                                              new Location(35.730905, 139.718103)));

            // 渋谷店
            Shops.Add(new BrivebexShop(new BrivebexShopName("渋谷店", "The Shibuya Store", "涩谷店"),
                                                              new Location(35.661358, 139.697442)));

            // CoCoo (秋葉原)
            Shops.Add(new BrivebexShop(new BrivebexShopName("CoCoo (秋葉原)", "CoCoo (Akihabara)", "CoCoo (秋叶原)"),
                                                              new Location(35.700855, 139.773834)));

            // コンプレックス (秋葉原)
            Shops.Add(new BrivebexShop(new BrivebexShopName("コンプレックス (秋葉原)", "Complex (Akihabara)", "秋叶原店"),
                                                              new Location(35.700407, 139.770542)));

            // サーラ
            Shops.Add(new BrivebexShop(new BrivebexShopName("SAHRA", "SAHRA", "SAHRA"),
                                                              new Location(35.933160, 140.519785)));

            // 宇都宮店
            Shops.Add(new BrivebexShop(new BrivebexShopName("宇都宮店", "The Utsunomiya Store", "宇都宫店"),
                                                              new Location(36.560419, 139.884635)));

            // 名古屋店
            Shops.Add(new BrivebexShop(new BrivebexShopName("名古屋店", "The Nagoya Store", "名古屋店"),
                                                              new Location(35.160001, 136.904466)));

            // グランドカオス (大阪)
            Shops.Add(new BrivebexShop(new BrivebexShopName("グランドカオス (大阪)", "Grand Chaos (Osaka)", "难波店"),
                                                              new Location(34.670488, 135.498210)));

            // うめだ店
            Shops.Add(new BrivebexShop(new BrivebexShopName("うめだ店", "The Umeda Store", "梅田店"),
                                                              new Location(34.703114, 135.503959)));

            // 札幌店
            Shops.Add(new BrivebexShop(new BrivebexShopName("札幌店", "The Sapporo Store", "札幌店"),
                                                              new Location(43.056112, 141.351013)));

            // 小倉店
            Shops.Add(new BrivebexShop(new BrivebexShopName("小倉店", "The Kokura Store", "小仓店"),
                                                              new Location(33.887542, 130.884730)));

            // 福岡店
            Shops.Add(new BrivebexShop(new BrivebexShopName("福岡店", "The Fukuoka Store", "福冈店"),
                                                              new Location(33.590107, 130.394045)));
        }
        #endregion


        #region public methods

        /// <summary>
        /// GPSによる現在地から、一番近い店舗を取得する。
        /// 非同期ではないので画面が固まる可能性あり。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>一番近い店舗</returns>
        public static BrivebexShop GetNearestShop(Location present_)
        {
            // Stays null when the guard fails, which is how callers learn that there is no shop to
            // report.
            BrivebexShop result = null;

            // A null location is rejected before it reaches Present, and an empty list would make
            // First throw, so both cases return null instead.
            if (0 < Shops.Count && present_ != null)
            {
                // 現在地をセットしつつ、最短距離の店舗を取得する。
                BrivebexShop.Present = present_;

                // Distance depends on the static BrivebexShop.Present set just above, so it must be
                // set before this line; Min is recomputed for each store, which is quadratic in
                // the store count.
                result = Shops.Where(u_ => u_.Distance == Shops.Min(v_ => v_.Distance)).First();
            }

            return result;
        }

        /// <summary>
        /// GPSによる現在地から、一番近い店舗を非同期で取得する。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>一番近い店舗</returns>
        public static async Task<BrivebexShop> GetNearestShopAsync(Location present_)
        {
            // Captured by the lambda below and only read after the await, so the value returned is
            // the one the background work wrote.
            BrivebexShop result = null;

            if (0 < Shops.Count && present_ != null)
            {
                // Runs the lookup on a thread-pool thread so the caller's thread is not blocked;
                // awaiting it ensures result is assigned before the method returns.
                await Task.Run(() =>
                {
                    // 現在地をセットしつつ、最短距離の店舗を取得する。
                    BrivebexShop.Present = present_;

                    // Ties go to the earliest-registered shop: with distances 5, 2, 2 the Where
                    // keeps the second and third entries, and First returns the second.
                    result = Shops.Where(u_ => u_.Distance == Shops.Min(v_ => v_.Distance)).First();
                });
            }

            return result;
        }

        /// <summary>
        /// GPSによる現在地から、一番遠い店舗を取得する。
        /// 非同期ではないので画面が固まる可能性あり。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>一番遠い店舗</returns>
        public static BrivebexShop GetFarthestShop(Location present_)
        {
            BrivebexShop result = null;

            if (0 < Shops.Count && present_ != null)
            {
                // 現在地をセットしつつ、最長距離の店舗を取得する。
                BrivebexShop.Present = present_;

                // Same selection as the nearest lookup, with Max in place of Min; of two shops
                // sharing the largest distance, the one added first in the static constructor
                // wins.
                result = Shops.Where(u_ => u_.Distance == Shops.Max(v_ => v_.Distance)).First();
            }

            return result;
        }

        /// <summary>
        /// GPSによる現在地から、一番遠い店舗を非同期で取得する。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>一番遠い店舗</returns>
        public static async Task<BrivebexShop> GetFarthestShopAsync(Location present_)
        {
            BrivebexShop result = null;

            if (0 < Shops.Count && present_ != null)
            {
                await Task.Run(() =>
                {
                    // 現在地をセットしつつ、最長距離の店舗を取得する。
                    BrivebexShop.Present = present_;

                    // Max is taken over all shops for each candidate, and First picks the
                    // earliest-registered shop among those at that distance.
                    result = Shops.Where(u_ => u_.Distance == Shops.Max(v_ => v_.Distance)).First();
                });
            }

            return result;
        }

        /// <summary>
        /// GPSによる現在地からの距離順に店舗をソートした結果を返す。
        /// 非同期ではないので画面が固まる可能性あり。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>距離の短い順に並んだ店舗</returns>
        public static IList<BrivebexShop> GetShopsOrderedByDistance(Location present_)
        {
            IList<BrivebexShop> result = null;

            if (0 < Shops.Count && present_ != null)
            {
                // 現在地をセットしつつ、店舗を距離順に並べる。
                BrivebexShop.Present = present_;

                // ToList sorts now, while Present still holds present_; a lazy query enumerated
                // later would read distances after other calls might have changed Present. OrderBy
                // is stable, so shops at equal distance keep registration order.
                result = Shops.OrderBy(u_ => u_.Distance).ToList();
            }

            return result;
        }

        /// <summary>
        /// GPSによる現在地からの距離順に店舗を非同期でソートした結果を返す。
        /// </summary>
        /// <param name="present_">GPSによる現在地</param>
        /// <returns>距離の短い順に並んだ店舗</returns>
        public static async Task<IList<BrivebexShop>> GetShopsOrderedByDistanceAsync(Location present_)
        {
            IList<BrivebexShop> result = null;

            if (0 < Shops.Count && present_ != null)
            {
                await Task.Run(() =>
                {
                    // 現在地をセットしつつ、店舗を距離順に並べる。
                    BrivebexShop.Present = present_;

                    // Same eager, stable sort as the synchronous version, done on the background
                    // thread so the list is complete when the await finishes.
                    result = Shops.OrderBy(u_ => u_.Distance).ToList();
                });
            }

            // Null for a null location, otherwise a new list that the caller can change without
            // affecting Shops.
            return result;
        }
        #endregion
    }
}
