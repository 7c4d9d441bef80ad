/*
 * One-way converter that ignores its input and returns the localized version label, filled in with
 * the product version looked up for a fixed upgrade code and the executing assembly; ConvertBack
 * throws.
 */
using System;
using System.Windows.Data;

namespace QuateLix.Converters
{
    public class AssemblyVersionToStringConverter : IValueConverter
    {
        protected string UpgradeCode = "{FA9A7E5F-22EE-4293-B0D9-3724E4439792}";

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            System.Reflection.Assembly assembly =
                System.Reflection.Assembly.GetExecutingAssembly();
            string version = WDUtilities.ComponentInfo.GetProductVersion(UpgradeCode, assembly);
            // The ABOUT_LABEL_VERSION text is used as a format string whose {0} receives the
            // version.
            return string.Format(
                LormeVia.LocaleMgr.Instance.LookupString("ABOUT_LABEL_VERSION", null), version);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
