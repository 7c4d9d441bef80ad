/*
 * Formats a positive byte count through SizeConverter and blanks zero or negative values, so empty
 * sizes show nothing.
 */
using System;
using System.Windows.Data;
using QuateLix.Utilities;

namespace QuateLix.Converters
{
    [ValueConversion(typeof(long), typeof(string))]
    public class NonZeroBytesToFormattedStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unbox needs a boxed long; a ulong, int or null source throws.
            long val = (long)value;
            if (val <= 0)
            {
                return string.Empty;
            }
            
            return SizeConverter.TotalString(val);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Edits do not round-trip; they write back zero.
            return 0L;
        }

        #endregion
    }
}
