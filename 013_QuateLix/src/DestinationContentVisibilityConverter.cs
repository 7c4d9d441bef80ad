/*
 * Combines the values of a multi-binding into one Visibility: Visible only when every bool is true
 * and every long is above zero, otherwise Collapsed.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace QuateLix
{
    class DestinationContentVisibilityConverter : IMultiValueConverter {

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            bool result = true;
            // Values of any other type are skipped, including null and an int, so an empty array
            // yields Visible.
            foreach( var value in values ) {
                if( value is bool ) {
                    result &= System.Convert.ToBoolean( value );
                } else if( value is long ) {
                    result &= (System.Convert.ToInt64( value ) > 0);
                }
            }
            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }

        #endregion
    }
}
