/*
 * Formats a byte count bound from a long or ulong source into display text through SizeConverter;
 * any other value, null included, becomes an empty string.
 */
using System;
using System.Windows.Data;
using QuateLix.Utilities;

namespace QuateLix.Converters
{
    [ValueConversion(typeof(long), typeof(string))]
    public class BytesToFormattedStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each type check sends its boxed value to the matching TotalString overload, and a
            // boxed int matches neither.
            if (value is long)
            {
                long val = (long)value;
                return SizeConverter.TotalString(val);                
            }                        
            else if (value is ulong)
            {
                ulong val = (ulong)value;
                return SizeConverter.TotalString(val);
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Edited text is never parsed back: it writes zero.
            return 0L;
        }

        #endregion
    }
}
