using System;
using System.Windows;
using System.Windows.Data;

namespace QuateLix
{
    /// <summary>
    /// Xor of a bool value with the converter parameter (a bool or "True"/"False"; true when none
    /// is given, which makes the converter a negation). Xor is its own inverse, so ConvertBack does
    /// the same.
    /// </summary>
    public class BooleanXorConverter : IValueConverter {

        internal static bool Xor(object value, object parameter) {
            bool operand = true;
            if( parameter is bool ) {
                operand = (bool)parameter;
            } else if( parameter is string ) {
                bool.TryParse( (string)parameter, out operand );
            }
            return (value is bool && (bool)value) ^ operand;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return Xor( value, parameter );
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return Xor( value, parameter );
        }
    }

    /// <summary>
    /// Visible when the bool value xor the parameter (true when none is given) is true, otherwise
    /// Collapsed: with no parameter, true hides the element.
    /// </summary>
    public class XorBooleanToVisibilityCollapsedConverter : IValueConverter {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return BooleanXorConverter.Xor( value, parameter ) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // One-way converter; binding back is not allowed.
            throw new NotSupportedException();
        }
    }
}
