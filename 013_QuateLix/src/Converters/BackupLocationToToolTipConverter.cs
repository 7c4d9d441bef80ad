/*
 * Turns a WdDrive into a tooltip panel: a bold localized heading above a normal-weight line bound
 * to the drive's BackupLocationLabel. Anything else, including null, becomes an empty string, and
 * converting back is not supported.
 */
#region

using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

using QuateLix.Settings;
using System.Windows.Controls;
using System.Windows.Shapes;

using QuateLix.Extensions;


#endregion

#region

using WDDM;
using LormeVia;
namespace QuateLix.Converters {
    [ValueConversion( typeof( WdDrive ) , typeof( string ) )]
    class BackupLocationToToolTipConverter : IValueConverter {
        /// <summary>
        /// Builds new controls on every call, so each tooltip gets its own panel; the label is
        /// bound with the drive as Source rather than copied once, so its text is read through WPF
        /// data binding.
        /// </summary>
        public object Convert( object value , Type targetType , object parameter , CultureInfo culture ) {
            if ( null != value ) {
                if ( value is WdDrive ) {
                    var container = new StackPanel();

                    var title = new TextBlock();
                    // OpenType weights: 700 is bold and 400 is normal.
                    title.FontWeight = FontWeight.FromOpenTypeWeight( 700 );
                    title.HorizontalAlignment = HorizontalAlignment.Left;
                    // lookup localized string from string table
                    title.Text = LocaleMgr.Instance.LookupString( "BACKUP_LOCATION_TOOLTIP_lbl" );
                    container.Children.Add( title );


                    var value_img = new TextBlock();
                    value_img.FontWeight = FontWeight.FromOpenTypeWeight( 400 );
                    value_img.HorizontalAlignment = HorizontalAlignment.Left;
                    Binding binding = new Binding();
                    binding.Source = ( WdDrive ) value;
                    binding.Path = new PropertyPath( "BackupLocationLabel" );
                    value_img.SetBinding( TextBlock.TextProperty , binding );
                    container.Children.Add( value_img );

                    return container;
                }
            }
            return string.Empty;
        }

        public object ConvertBack( object value , Type targetType , object parameter , CultureInfo culture ) {
            throw new NotImplementedException();
        }
    }
}
#endregion
