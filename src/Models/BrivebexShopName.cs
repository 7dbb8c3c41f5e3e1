using System.Collections.Generic;
using System.Globalization;

namespace BelmeRen.Models
{
    /// <summary>
    /// Holds one store name per culture: exactly ja-JP, en-GB and zh-CN.
    /// </summary>
    public class BrivebexShopName
    {
        #region private fields

        /// <summary>
        /// 各言語文化別の店舗名
        /// </summary>
        private Dictionary<CultureInfo, string> _names = new Dictionary<CultureInfo, string>();


        /// <summary>
        /// 日本の言語文化情報
        /// </summary>
        private const string CULTURE_INFO_JA_JP = "ja-JP";


        /// <summary>
        /// イギリスの言語文化情報
        /// </summary>
        private const string CULTURE_INFO_EN_GB = "en-GB";


        /// <summary>
        /// 中国の言語文化情報
        /// </summary>
        private const string CULTURE_INFO_ZH_CN = "zh-CN";
        #endregion


        #region constructor section

        /// <summary>
        /// Each argument is filed under its culture; a CultureInfo made from the same name matches
        /// these keys.
        /// </summary>
        public BrivebexShopName(string ja_JP_, string en_GB_, string zh_CN_)
        {
            _names.Add(new CultureInfo(CULTURE_INFO_JA_JP), ja_JP_);
            _names.Add(new CultureInfo(CULTURE_INFO_EN_GB), en_GB_);
            _names.Add(new CultureInfo(CULTURE_INFO_ZH_CN), zh_CN_);
        }
        #endregion


        #region indexer

        /// <summary>
        /// 指定した言語文化(culture_)に対応した文字列を返す。
        /// culture_の値が、コンストラクタで渡したものと異なる場合はnullを返す。
        /// </summary>
        /// <param name="culture_">a language culture</param>
        /// <returns>
        /// a shop name string of the culture.
        /// null if cultrue_ is not equal to the argument of a constructor.
        /// </returns>
        public string this[CultureInfo culture_]
        {
            get
            {
                string result = null;

                // Any other culture, including a neutral one such as "ja" or the device's own
                // culture such as en-US, finds no entry and yields null.
                if (_names.ContainsKey(culture_))
                {
                    result = _names[culture_];
                }

                return result;
            }
        }
        #endregion
    }
}
