/*
 * Negates a bool in both binding directions; null or any non-bool value counts as false and
 * converts to true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvvoDex.Utils
{
    public sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool flag && flag);
        }
    }
}
