/*
 * Wraps Win32 calls for the current process. SetPriv enables a named privilege on the process
 * token, and Collect asks Windows to trim the process working set. Both swallow any exception, and
 * neither tells the caller whether it succeeded.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace QuateLix
{
    public class WorkingSet
    {
        /// <summary>
        /// Mirrors the Win32 TOKEN_PRIVILEGES structure with one entry: a count, a 64-bit LUID and
        /// its attribute flags, packed with no padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct TokPriv1Luid {
            public int             Count;
            public long             Luid;
            public int              Attr;
        }

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0X00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0X00000020;
        internal const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";

        [DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
        internal static extern bool AdjustTokenPrivileges(
                IntPtr htok,
                bool disall,
                ref TokPriv1Luid newst,
                int len,
                IntPtr prev,
                IntPtr relen
                );

        [DllImport("kernel32.dll", ExactSpelling=true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
        internal static extern bool OpenProcessToken(
                IntPtr h,
                int acc,
                ref IntPtr phtok
                );
        [DllImport("advapi32.dll", SetLastError=true)]
        internal static extern bool LookupPrivilegeValue(
                string host,
                string name,
                ref long pluid
                );

        /// <summary>
        /// Opens the process token with adjust and query rights and looks up the privilege's LUID
        /// on the local system, since host is null. It then enables that one privilege. The zero
        /// length and null pointers mean the previous state is not returned.
        /// </summary>
        public static void SetPriv(string name)
        {
            try
            {
                TokPriv1Luid tokPrivilege;
                IntPtr thisProcess = GetCurrentProcess();
                IntPtr hsaccounttoken = System.IntPtr.Zero;
                OpenProcessToken(
                        thisProcess,
                        TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY,
                        ref hsaccounttoken);
                // A count of 1 matches the single LUID and attribute pair the structure holds.
                tokPrivilege.Count = 1;
                tokPrivilege.Luid = 0;
                tokPrivilege.Attr = SE_PRIVILEGE_ENABLED;
                LookupPrivilegeValue(null, name, ref tokPrivilege.Luid);
                AdjustTokenPrivileges(
                        hsaccounttoken,
                        false,
                        ref tokPrivilege,
                        0,
                        IntPtr.Zero,
                        IntPtr.Zero);
            }
            catch (Exception e)
            {
            }
        }

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        public static void Collect()
        {
            try
            {
                IntPtr pHandle = GetCurrentProcess();
                // Passing -1 for both sizes tells Windows to remove as many pages as possible from
                // the process working set.
                SetProcessWorkingSetSize(pHandle, -1, -1);
            }
            catch (Exception e)
            {
            }
        }


    
                 

    }
}
