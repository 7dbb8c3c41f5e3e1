using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace BelmeRen 
{
	[DesignTimeVisible (false)]
	public partial class MainPage : ContentPageEx 
    {
		public MainPage () {
			InitializeComponent ();
            Service.Instance.SetStatusBarColor(BackgroundColor, Color.Transparent);

            // 著作権表示
            copyright.Text = Service.Resources.LoadString(copyright.Text);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Read again on each appearance, since size changes on the base page can reset the
            // stored insets.
            page.Padding = Service.Instance.GetSafeAreaInsets();
        }
    }
}
