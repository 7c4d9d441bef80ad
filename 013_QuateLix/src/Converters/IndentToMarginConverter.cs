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
    /// IndentToMarginConverter class.
    /// </summary>
    class IndentToMarginConverter : IValueConverter
    {
        /// <summary>
        /// Width of one tree level.
        /// </summary>
        private const int IndentSize = 14;

        /// <summary>
        /// Converts a integer representing the tree level to a thickness.
        /// </summary>
        /// <param name="value">The value to be converted (expecting an integer).</param>
        /// <param name="targetType">Unused in this converter.</param>
        /// <param name="parameter">Unused in this converter.</param>
        /// <param name="culture">Unused in this converter.</param>
        /// <returns>The converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt32 turns null into 0, which means no indent. It rounds a double to the
            // nearest even number, so 2.5 becomes 2, and it throws on a non-numeric string.
            var indent = System.Convert.ToInt32(value);

            // Only the left edge moves. For example, level 3 gives 14 * 3 = 42 units of left
            // margin and 0 on every other side.
            return new Thickness(IndentSize * indent, 0, 0, 0);
        } // End of Convert

        /// <summary>
        /// Converts back.
        /// </summary>
        /// <param name="value">The value to be converted (expecting an integer).</param>
        /// <param name="targetType">Unused in this converter.</param>
        /// <param name="parameter">Unused in this converter.</param>
        /// <param name="culture">Unused in this converter.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        /// <returns>The converted back value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way only, so it must not be used in a TwoWay binding.
            throw new NotSupportedException();
        } // End of ConvertBack
    } // End of IndentToMarginConverter Class
} // End of QuateLix.Converters Namespace
