using System;
using System.Windows.Data;
using LormeVia;

namespace QuateLix.Converters
{
    /// <summary>
    /// This converter attempts to convert an HRESULT (int) into a string.  The converter checks
    /// to see if the facility code is FACILITY_ITF.  If so, it converts the last 2 bytes into a code to 
    /// look into the locale files.  Otherwise, it calls the GetErrorMessage function on the LocaleMgr
    /// to attempt to decode the string.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class HResultToStringConverter : IValueConverter {
        #region Methods

        /// <summary>
        /// Converts the HRESULT into a (localized) message.
        /// </summary>
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture ) {
            // The value must be a boxed int; any other type throws InvalidCastException.
            int errorCode = (int)value;

            //For facility code 4 (FACILITY_ITF), the last 2 bytes contain an error code
            //associated with a locale message, so build the code into a locale code to access the 
            //correct locale message
            int facilityCode = (errorCode >> 16) & 0x1FFF;

            if ( 4 == facilityCode ) {
                // Only the low 16 bits are used, and they are formatted in decimal.
                uint error = (uint)(errorCode & 0xFFFF);
                string errorCodeToLocale = string.Format( "GENERIC_ERROR_{0}", error );
                return LocaleMgr.Instance.LookupString( errorCodeToLocale );
            } else {
                // For every other facility the whole HRESULT is passed on unchanged.
                return LocaleMgr.GetErrorMessage( errorCode, LocaleMgr.Instance.CultureName );
            }
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture ) {
            // One-way converter; binding back yields null.
            return null;
        }

        #endregion
    }
}
