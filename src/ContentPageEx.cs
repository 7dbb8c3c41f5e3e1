/*
 * Base page that stores its width and height in a shared service whenever its size changes, then
 * asks that service to reset safe-area insets.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;


namespace BelmeRen 
{
	public class ContentPageEx : ContentPage 
	{
		public ContentPageEx() 
		{
            // シーンのサイズ変更時の処理　
            SizeChanged += OnSizeChanged;
		}

		protected void OnSizeChanged(object sender, EventArgs e) 
        {
			// Compares with the stored size so a reset happens only when the width or height
			// actually differs.
			if (Service.Instance.screen_size.Width != Width || Service.Instance.screen_size.Height != Height) {
				Service.Instance.screen_size = new Size (Width, Height);
				Service.Instance.ResetSafeAreaInsets ();
			}
		}
	}
}
