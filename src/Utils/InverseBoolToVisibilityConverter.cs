/*
 * Maps true to Collapsed and false, null or any non-bool value to Visible. Converting back, Hidden
 * or Collapsed gives true and Visible gives false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvvoDex.Utils
{
    public sealed class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility != Visibility.Visible;
        }
    }
}
