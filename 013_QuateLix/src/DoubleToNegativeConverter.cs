using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace QuateLix
{
        /// <summary>
        /// Value Converter to convert double to negative double
        /// </summary>
        public class DoubleToNegativeConverter : IValueConverter
        {
            /// <summary>
            /// Convert value to double and then to negative double
            /// </summary>
            /// <param name="value"></param>
            /// <param name="targetType"></param>
            /// <param name="parameter"></param>
            /// <param name="culture"></param>
            /// <returns></returns>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Abs before negating makes the result never positive: 5 and -5 both give -5. The
                // value must be a boxed double, or the cast throws InvalidCastException.
                return Math.Abs((double)value) * -1;
            }

            /// <summary>
            /// Convert back to positive double
            /// </summary>
            /// <param name="value"></param>
            /// <param name="targetType"></param>
            /// <param name="parameter"></param>
            /// <param name="culture"></param>
            /// <returns></returns>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The result is always non-negative: -5 gives 5. The value must be a boxed double.
                return Math.Abs((double)value);
            }
        }
}
