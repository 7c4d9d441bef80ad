/*
 * Supplies a background brush for a search box. While the bound text is null or empty, it returns
 * an unstretched, left-aligned visual brush showing the localized search prompt in italics at 40%
 * opacity. Once text is present it returns a transparent brush, which hides the prompt. Only the
 * forward conversion is supported, so bindings that use it must not write back.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using LormeVia;
using System.Windows;

namespace QuateLix.Converters
{
    class TextToSearchBrushConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            VisualBrush emptyTextBoxVisualBrush = new VisualBrush();
            emptyTextBoxVisualBrush.AlignmentX = AlignmentX.Left;
            emptyTextBoxVisualBrush.Opacity = .4;
            emptyTextBoxVisualBrush.TileMode = System.Windows.Media.TileMode.None;
            emptyTextBoxVisualBrush.Stretch = System.Windows.Media.Stretch.None;
            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock();
            textBlock.FontStyle = FontStyles.Italic;
            textBlock.Text = LocaleMgr.Instance.LookupString("RETRIEVE_LABEL_SEARCH");
            emptyTextBoxVisualBrush.Visual = textBlock;

            // A non-string value makes this cast throw, while null passes and counts as empty.
            string text = (String)value;

            if (!string.IsNullOrEmpty(text))
            {
                return new SolidColorBrush(Colors.Transparent);
            }

            return emptyTextBoxVisualBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
