using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WDDM;
using LormeVia;

namespace QuateLix.Converters
{
    /// <summary>
    /// CanSetSecurityConverter class.
    /// </summary>
    internal class CanSetSecurityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Consverts the values of the Radio Button list into a bool value indicating whether the Update button is enabled.
        /// </summary>
        /// <param name="values">The list of values to bechecked.</param>
        /// <param name="targetType">Unused in this converter.</param>
        /// <param name="parameter">Unused in this converter.</param>
        /// <param name="culture">Unused in this converter.</param>
        /// <returns>Bool value.</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The result is an AND of all the bound values. Starting at true means an empty list
            // gives true.
            bool enabled = true;

            foreach (var value in values)
            {
                // Values that are not bool, such as null or DependencyProperty.UnsetValue while a
                // binding is unresolved, are skipped instead of counted as false. For example,
                // {true, null} gives true and {true, null, false} gives false.
                if (value is bool)
                {
                    enabled &= System.Convert.ToBoolean(value);
                }
            }

            return enabled;
        } // End of Convert

        /// <summary>
        /// Converts back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetTypes">Types of the targets.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        } // End of ConvertBack
    } // End of CanSetSecurityConverter Class
} // End of QuateLix.Converters Namespace
