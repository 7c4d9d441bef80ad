/*
 * Win32 helpers for the current process: SetPriv enables one named privilege on the process token,
 * and Collect asks Windows to trim the process working set; both swallow any exception.
 */
using System;
using System.Runtime.InteropServices;


namespace QuateLix
{
    public class WorkingSet
    {
        /// <summary>
        /// Mirrors TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES entry; Pack = 1 puts Luid at
        /// offset 4 as the native layout does, instead of padding it to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid {
            public int Count;
            public long Luid;
            public int Attr;
        }

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        public static void SetPriv(string name)
        {
            try
            {
                TokPriv1Luid tp;
                IntPtr hproc = GetCurrentProcess();
                IntPtr htok = IntPtr.Zero;
                // The token is opened with adjust rights, which AdjustTokenPrivileges needs in
                // order to change it.
                OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
                tp.Count = 1;
                tp.Luid = 0;
                tp.Attr = SE_PRIVILEGE_ENABLED;
                LookupPrivilegeValue(null, name, ref tp.Luid);
                // disall false with a zero length and null previous-state pointers enables just
                // this privilege without returning the old state.
                AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // failure is non-critical
            }
        }

        public static void Collect()
        {
            try
            {
                IntPtr h = GetCurrentProcess();
                // Passing -1 for both sizes tells Windows to remove as many pages as possible from
                // the working set.
                SetProcessWorkingSetSize(h, -1, -1);
            }
            catch
            {
                // failure is non-critical
            }
        }
    }
}
