using System;
using System.Globalization;
using Xamarin.Forms;

namespace BelmeRen.Views
{
    /// <summary>
    /// Binding converter giving true for a positive integer, e.g. 3 gives true while 0 or -1 give
    /// false.
    /// </summary>
    public class MultiTriggerConverter : IValueConverter
    {
        public object Convert(object value_, Type target_, object parameter_, CultureInfo culture_)
        {
            // The value must be a boxed int or the cast throws.
            return (int)value_ > 0;
        }

        public object ConvertBack(object value_, Type target_, object parameter_, CultureInfo culture_)
        {
            // Binding back is unsupported, so use this converter only one way.
            throw new NotSupportedException();
        }
    }
}
