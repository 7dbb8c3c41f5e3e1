// Replacement for the popup package (Rg.Plugins.Popup), which is not served here: the members that
// the app calls, under the package's assembly and namespace names. PopupNavigation keeps the stack
// of open popups; a pushed popup appears over the page and a popped one goes. There is no native
// popup layer to animate, so the animation settings are kept but not played.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}

namespace Rg.Plugins.Popup.Animations
{
    using Rg.Plugins.Popup.Enums;

    public class ScaleAnimation
    {
        public MoveAnimationOptions PositionIn { get; set; }
        public MoveAnimationOptions PositionOut { get; set; }
        public double ScaleIn { get; set; }
        public double ScaleOut { get; set; }
        public uint DurationIn { get; set; }
        public uint DurationOut { get; set; }
        public Easing EasingIn { get; set; }
        public Easing EasingOut { get; set; }
        public bool HasBackgroundAnimation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    using Rg.Plugins.Popup.Animations;

    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
        public bool HasKeyboardOffset { get; set; } = true;
        public ScaleAnimation Animation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Pages;

    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        private readonly List<PopupPage> _popupStack = new List<PopupPage>();

        /// <summary>
        /// The open popups, the top one last.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack => _popupStack;

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            _popupStack.Add(page);
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            if (_popupStack.Count == 0)
            {
                return Task.FromException(new InvalidOperationException("No popup is open."));
            }
            PopupPage page = _popupStack[_popupStack.Count - 1];
            _popupStack.RemoveAt(_popupStack.Count - 1);
            page.SendDisappearing();
            return Task.CompletedTask;
        }
    }
}
