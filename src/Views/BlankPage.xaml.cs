/*
 * Page showing only an activity indicator, which spins while IsBusy is true.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BelmeRen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BlankPage : ContentPage
    {
        /// <summary>
        /// 通信中フラグ
        /// </summary>
        public new bool IsBusy
        {
            get => ActivityIndicator.IsRunning;
            set => ActivityIndicator.IsRunning = value;
        }

        public BlankPage()
        {
            InitializeComponent();
        }
    }
}
