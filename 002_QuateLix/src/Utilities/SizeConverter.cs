/*
 * Turns byte counts into short display strings with localized unit labels, stepping in powers of
 * 1024. BytesToString works on whole numbers and truncates. The TotalString overloads work on
 * doubles, format the scaled value with a caller-supplied numeric format, and can leave the unit
 * out. UnitsString returns only a unit label, chosen by the same thresholds. All unit text comes
 * from LocaleMgr lookups except the plain " bytes" suffix.
 */
using LormeVia;

namespace QuateLix.Utilities
{
    public class SizeConverter
    {
        public static string BytesToString(long bytes)
        {
            // Thresholds are tested from the largest down, so the first match picks the biggest
            // unit that gives at least 1. Integer division drops the remainder: 1,610,612,736
            // bytes (1.5 GiB) gives gb = 1 and "1" plus the GB label.
            if (bytes >= Gb)
            {
                long gb = (bytes / Gb);
                return gb.ToString() + " " + LocaleMgr.Instance.LookupString("GENERIC_UNIT_GB");
            }

            if (bytes >= Mb)
            {
                long mb = (bytes / Mb);
                return mb.ToString() + " " + LocaleMgr.Instance.LookupString("GENERIC_UNIT_MB");
            }

            if (bytes >= Kb)
            {
                return (bytes / Kb).ToString() + " " + LocaleMgr.Instance.LookupString("GENERIC_UNIT_KB");
            }

            return bytes.ToString() + " bytes";
        }

        
        internal const double tebiBytes = 1099511627776; //(1024^4)
        internal const double gibiBytes = 1073741824; //(1024^3)
        internal const double mebiBytes = 1048576; //(1024^2)
        internal const double kibiBytes = 1024;
        /// <summary>
        /// Values under one mebibyte, even under 1024 bytes, are still expressed in kilobytes, so
        /// this never answers in bytes. With format "#0", 3,145,728 gives 3 and the MB label. When
        /// bAddUnits is false the string still ends with the separating space.
        /// </summary>
        public static string TotalString(double TotalBytes, string format, bool bAddUnits)
        {
            string totalBytes = string.Format("0 {0}", bAddUnits? LocaleMgr.Instance.LookupString("GENERIC_UNIT_KB"): string.Empty);

            if (TotalBytes >= tebiBytes)
            {
                double tbfree = TotalBytes / tebiBytes;
                totalBytes = string.Format("{0} {1}", tbfree.ToString(format), bAddUnits? LocaleMgr.Instance.LookupString("GENERIC_UNIT_TB"):string.Empty);
            }
            else if (TotalBytes >= gibiBytes)
            {
                double gbfree = TotalBytes / gibiBytes;
                totalBytes = string.Format("{0} {1}", gbfree.ToString(format), bAddUnits? LocaleMgr.Instance.LookupString("GENERIC_UNIT_GB"):string.Empty);
            }
            else if (TotalBytes >= mebiBytes)
            {
                double mbfree = TotalBytes / mebiBytes;
                totalBytes = string.Format("{0} {1}", mbfree.ToString(format), bAddUnits? LocaleMgr.Instance.LookupString("GENERIC_UNIT_MB"):string.Empty);
            }
            else
            {
                double kbfree = TotalBytes / kibiBytes;
                totalBytes = string.Format("{0} {1}", kbfree.ToString(format), bAddUnits ? LocaleMgr.Instance.LookupString("GENERIC_UNIT_KB"):string.Empty);
            }
            return totalBytes;
        }

        public static string TotalString(double TotalBytes, string format)
        {
            return TotalString(TotalBytes, format, true);
        }

        public static string TotalString(double TotalBytes)
        {
            return TotalString(TotalBytes, "#0");
        }

        /// <summary>
        /// Below 1024 this returns an empty string, although TotalString would still show a KB
        /// value for the same input.
        /// </summary>
        internal static string UnitsString(double TotalBytes)
        {
            string totalUnitsString = string.Empty;
            if (TotalBytes >= tebiBytes)
            {
                totalUnitsString = LocaleMgr.Instance.LookupString("GENERIC_UNIT_TB");
            }

            else if (TotalBytes >= gibiBytes)
            {
                totalUnitsString = LocaleMgr.Instance.LookupString("GENERIC_UNIT_GB");
            }
            else if (TotalBytes >= Mb)
            {
                totalUnitsString = LocaleMgr.Instance.LookupString("GENERIC_UNIT_MB");
            }
            else if (TotalBytes >= kibiBytes)
            {
                totalUnitsString = LocaleMgr.Instance.LookupString("GENERIC_UNIT_KB");
            }

            return totalUnitsString;
        }

        /// <summary>
        /// Static initializers run in declaration order, so Kb must stay above Mb and Mb above Gb.
        /// If they were moved, Mb would be computed from a Kb that is still 0.
        /// </summary>
        static long Kb = 1024;
        static long Mb = 1024 * Kb;
        static long Gb = 1024 * Mb;

    }
}
