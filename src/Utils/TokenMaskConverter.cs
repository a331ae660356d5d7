/*
 * Masks a string as eight bullets plus its last four characters, so abcdef12 shows as
 * ••••••••ef12. Strings of four or fewer characters show bullets only, null or empty shows
 * nothing, and nothing is written back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvvoDex.Utils
{
    public sealed class TokenMaskConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string token = value as string ?? "";
            if (token.Length == 0)
            {
                return "";
            }
            return new string('•', 8) + (token.Length > 4 ? token.Substring(token.Length - 4) : "");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
