/*
 * Renders a boxed long as text, using the ConverterParameter as a format string when one is given.
 */
using System;
using System.Windows.Data;

namespace QuateLix.Converters
{
    [ValueConversion(typeof(long), typeof(string))]
    public class Int64ToFormatedStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unbox needs a boxed long exactly; an int or null source throws here.
            long val = (long)value;
            string format = parameter as string;
            if (!string.IsNullOrEmpty(format))
            {
                // This uses the current thread culture and ignores the culture argument; "N0" on
                // 1234567 gives "1,234,567" under en-US.
                return val.ToString(format);
            }
            return val.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0L;
        }

        #endregion
    }
}
