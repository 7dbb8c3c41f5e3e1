/*
 * Popup page that closes itself when tapped: it passes false to
 * Service.Instance.ScleenSleepDisabled, then pops the topmost popup.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelmeRen
{
    public partial class Page_P010 : PopupPage
    {
        public Page_P010()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ポップアップタップ
        /// </summary>
        async void OnTappedPopup(object sender, EventArgs e)
        {
            // Checking the stack first means a tap that arrives when no popup is open does
            // nothing.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                // 画面スリープ解除
                Service.Instance.ScleenSleepDisabled(false);

                // Passing false pops without the closing animation.
                await PopupNavigation.Instance.PopAsync(false);
            }
        }
    }
}
