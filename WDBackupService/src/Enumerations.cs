/*
 * Declares the value types and callback shapes shared by the backup manager and its callers:
 * category bit flags, result codes, a request outcome, a Win32 SYSTEMTIME layout and the event
 * delegates. Schedule and update times cross the manager's interface as _SYSTEMTIME, built from a
 * DateTime by FromDateTime and turned back by ToDateTime.
 */
using System;
using System.Runtime.InteropServices;

namespace WDBackupService
{
    /// <summary>
    /// The categories of the backup engine (WDBackupLibrary.Categories), as bit flags.
    /// </summary>
    [Flags]
    public enum CategoryFlags
    {
        None = 0,
        Documents = 1,
        Mail = 2,
        Movies = 4,
        Music = 8,
        Other = 16,
        Pictures = 32,
        /// <summary>
        /// All is 63, the six single bits together, so a combination such as Documents | Music (9)
        /// is tested with a bitwise AND against one flag.
        /// </summary>
        All = (Documents | Mail | Movies | Music | Other | Pictures)
    }

    /// <summary>
    /// The answers of the rules engine (WDBackupLibrary.Result, same values), and the two answers
    /// of IsBlacklisted.
    /// </summary>
    public enum WorkflowResult
    {
        Failed = -1,
        Success = 0,
        IncludedImplicit = 1,
        IncludedExplicit = 2,
        IncludedShadowCopy = 3,
        IncludedWithChildrenExcluded = 4,
        ExcludedImplicit = 5,
        ExcludedExplicit = 6,
        ExcludedWithChildrenIncluded = 7,
        Scheduled = 8,
        Enabled = 9,
        Disabled = 10,
        Skip = 11,
        Continue = 12
    }

    /// <summary>
    /// How a request the service passes on to the maker's server ended.
    /// </summary>
    public enum WDBackupUserRequestResult
    {
        Success = 0,
        Failed = 1
    }

    /// <summary>
    /// Win32 SYSTEMTIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _SYSTEMTIME
    {
        /// <summary>
        /// Sequential layout keeps these eight 16-bit fields in this order, which is what lets the
        /// struct stand for the Win32 SYSTEMTIME when marshaled.
        /// </summary>
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;

        /// <summary>
        /// Fields are copied as read, with no time zone conversion, so a local DateTime gives a
        /// local SYSTEMTIME.
        /// </summary>
        internal static _SYSTEMTIME FromDateTime(DateTime value)
        {
            _SYSTEMTIME st;
            st.wYear = (ushort)value.Year;
            st.wMonth = (ushort)value.Month;
            // DayOfWeek counts Sunday as 0 through Saturday as 6, the same numbering wDayOfWeek
            // uses.
            st.wDayOfWeek = (ushort)value.DayOfWeek;
            st.wDay = (ushort)value.Day;
            st.wHour = (ushort)value.Hour;
            st.wMinute = (ushort)value.Minute;
            st.wSecond = (ushort)value.Second;
            st.wMilliseconds = (ushort)value.Millisecond;
            return st;
        }

        internal DateTime ToDateTime()
        {
            // An all-zero struct has year 0, which DateTime cannot hold, so it maps to
            // DateTime.MinValue. FromDateTime(DateTime.MinValue) gives year 1, so this does not
            // round-trip back to zeros.
            if (0 == wYear)
            {
                return DateTime.MinValue;
            }
            // wDayOfWeek is not read here, and an out-of-range field such as month 0 makes the
            // DateTime constructor throw.
            return new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds);
        }
    }

    public delegate void BackupStatusHandler(string destination, bool active);

    public delegate void OpenTallyHandler(string bstrUser, string bstrVolume, bool isActive);

    public delegate void AddTallyHandler(string bstrUser, string bstrVolume, short dwFlags, long files, long bytes);

    public delegate void StatisticsHandler(
        string bstrUser, string bstrSource, string bstrDestination, uint InitialCategories,
        long FileFolderBytes_S, long FileFolderFiles_S,
        long FileFolderBytes_D, long FileFolderFiles_D,
        long DocumentBytes_S, long DocumentFiles_S,
        long DocumentBytes_D, long DocumentFiles_D,
        long MailBytes_S, long MailFiles_S,
        long MailBytes_D, long MailFiles_D,
        long MovieBytes_S, long MovieFiles_S,
        long MovieBytes_D, long MovieFiles_D,
        long MusicBytes_S, long MusicFiles_S,
        long MusicBytes_D, long MusicFiles_D,
        long OtherBytes_S, long OtherFiles_S,
        long OtherBytes_D, long OtherFiles_D,
        long PictureBytes_S, long PictureFiles_S,
        long PictureBytes_D, long PictureFiles_D,
        long ErrorBytes_D, long ErrorFiles_D);
}
