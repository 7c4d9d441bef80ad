/*
 * Reports facts about the local machine as plain values: its name, whether the battery reports a
 * charge state, and a Windows version label. The label is chosen from the platform and the major
 * and minor numbers of Environment.OSVersion, refined by two native queries through WinApi. Each
 * label text is fetched from LocaleMgr by key, so the returned string follows the current locale
 * rather than being a fixed name.
 */
using System;
using System.Windows.Forms;
using QuateLix;  // for WinApi native functions
using LormeVia;     // for LocaleMgr string resources

namespace WDUtilities
{
    public static class ComputerMgr {

        /// <summary>
        /// Gets the name of computer.  This is equivalent to what you 
        /// would see in Windows Explorer next to My Computer name in
        /// left pane list.
        /// </summary>
        /// <value>The name of the computer.</value>
        public static string ComputerName {
            get {
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Determines the type of computer that app is currently running on.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is laptop; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsLaptop() {
            // Only the four charge-state bits count: High | Charging is 9, and 9 & 15 is nonzero,
            // so true; NoSystemBattery alone shares no bit with them, so false.
            BatteryChargeStatus bcs = SystemInformation.PowerStatus.BatteryChargeStatus;
            return ((int)(bcs & (BatteryChargeStatus.High | BatteryChargeStatus.Low | BatteryChargeStatus.Critical | BatteryChargeStatus.Charging)) != 0);
        }
        
        /// <summary>
        /// Gets the name of os version.
        /// </summary>
        /// <value>The name of os version.</value>
        public static string OSVersion {
            get {
                // verName stays empty wherever no case sets it: Unix, any platform without a case,
                // 5.x with minor 3 or above, and 6.x with minor 2 or above; the result is then
                // only what the service-pack step adds.
                string verName = string.Empty;
                OperatingSystem os = Environment.OSVersion;
                // Both native queries run on every get; info is read in the 5.2 and 6.x branches,
                // sysInfo only in the 5.2 branch.
                OSVERSIONINFOEX info = WinApi.GetVersionInfo();
                SystemInfo sysInfo = WinApi.GetWindowsSystemInfo();

                switch (os.Platform) {

                    case PlatformID.Win32NT:
                        // NT versions are split by major number first and then by minor, so 5.1
                        // selects the XP key and 6.1 the Windows 7 or Server 2008 R2 key.
                        switch (os.Version.Major) {

                            case 3:
                                verName = LormeVia.LocaleMgr.Instance.LookupString( "GENERIC_OS_WINDOWSNT351");
                                break;
                            case 4:
                                verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSNT40");
                                break;
                            case 5:

                                switch (os.Version.Minor) {

                                    case 0:
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS2000");
                                        break;

                                    case 1:
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSXP");
                                        break;

                                    // The four tests run in order and the first match wins: the
                                    // 0x8000 suite bit, then an AMD64 processor on a workstation
                                    // product, then a zero GetSystemMetrics(89) result, with the
                                    // R2 key as the fallback; a 64-bit workstation that also has
                                    // the suite bit gets the first key.
                                    case 2:
                                        if((info.wSuiteMask & 0x8000) > 0) // Windows XP/2003 64-Bit have basically the same internal version
                                            verName = LormeVia.LocaleMgr.Instance.LookupString( "GENERIC_OS_WINDOWSHOMESERVER");
                                        else if(sysInfo.wProcessorArchitecture == (uint)ProcessorArch.PROCESSOR_ARCHITECTURE_AMD64 && info.wProductType == (uint)TypeOfOS.VER_NT_WORKSTATION)
                                            verName = LormeVia.LocaleMgr.Instance.LookupString( "GENERIC_OS_WINDOWSXPPROFESSIONAL");
                                        else if(WinApi.GetSystemMetrics(89) == 0)
                                            verName = LormeVia.LocaleMgr.Instance.LookupString( "GENERIC_OS_WINDOWS2003");
                                        else
                                            verName = LormeVia.LocaleMgr.Instance.LookupString( "GENERIC_OS_WINDOWSSERVER2003R2");
                                        break;
                                }
                                break;
                            // Major 6 tests the minor number with if/else instead of a switch, and
                            // only minors 0 and 1 set a label.
                            case 6:
                                if(os.Version.Minor == 0) {

                                    // wProductType is compared for equality with
                                    // VER_NT_WORKSTATION. Any other product type gets the server
                                    // name.
                                    if (info.wProductType == (uint)TypeOfOS.VER_NT_WORKSTATION) {
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSVISTA");
                                    } else {
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSSERVER2008");
                                    }
                                } else if(os.Version.Minor == 1) {

                                    if (info.wProductType == (uint)TypeOfOS.VER_NT_WORKSTATION) {
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS7");
                                    } else {
                                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSSERVER2008R2");
                                    }
                                }
                                break;
                            default:
                                verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_UNKNOWNWIN32NTWINDOWS");
                                break;
                        }
                        break;
                    case PlatformID.Win32S:
                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS32LAYER");
                        break;

                    // Win32Windows covers the older consumer line, which is told apart by minor
                    // version.
                    case PlatformID.Win32Windows:
                        switch (os.Version.Minor) {

                            case 0:
                                verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS95");
                                break;
                            case 10:
                                if(os.Version.Revision.ToString() == "2222A")
                                    verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS98SECONDEDITION");
                                else
                                    verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWS98");
                                break;
                            case 90:
                                verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSME");
                                break;
                            // Any minor other than 0, 10 and 90 gets the unknown-Windows key
                            // rather than an empty label.
                            default:
                                verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_UNKNOWNWIN32WINDOWS");
                                break;
                        }
                        break;

                    case PlatformID.WinCE:
                        verName = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_OS_WINDOWSCOMPACTEDITION");
                        break;

                    case PlatformID.Unix:
                        break;
                }

                // Whenever ServicePack is non-null it is appended after one space, so a label
                // followed by "Service Pack 2" reads as the label, a space, then "Service Pack 2".
                if (os.ServicePack != null) {
                    verName += " " + os.ServicePack;
                }

                return verName;
            }
        }
    }
}
