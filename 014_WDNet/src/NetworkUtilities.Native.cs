/*
 * Wraps the Windows network APIs in netapi32 and mpr: connecting to a share under an account,
 * listing this machine's connections, listing a server's shares, and showing the "map network
 * drive" dialog. Each enumeration call returns a buffer that netapi32 allocates. ReadBuffer copies
 * that buffer's fixed-size entries into managed structs and then frees it, so callers never keep a
 * native pointer. NetUseAdd with force first calls CurrentConnections to find connections to the
 * same server and drop them. Failing codes are turned into exceptions by setting the Win32
 * facility bits on the code, except in NetUseAdd, which returns the code itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WDNet
{
    /// <summary>
    /// The Windows network calls (netapi32, mpr). They exist on Windows only: elsewhere the first
    /// call throws DllNotFoundException.
    /// </summary>
    static partial class NativeMethods
    {
        /// <summary>
        /// Win32 values passed to or returned by the calls below; MAX_PREFERRED_LENGTH (all bits
        /// set, -1) lets the enumeration calls allocate as large a buffer as they need.
        /// </summary>
        public const uint USE_DISKDEV = 0;
        public const uint USE_LOTS_OF_FORCE = 2;
        public const uint MAX_PREFERRED_LENGTH = uint.MaxValue;
        public const uint ERROR_MORE_DATA = 234;
        public const uint ERROR_CANCELLED = 1223;
        public const uint RESOURCETYPE_DISK = 1;
        public const uint CONNDLG_RO_PATH = 1;

        /// <summary>
        /// Level-0 entry of NetUseEnum; field order and types must match the native layout, and
        /// CharSet.Unicode marshals each string as a pointer to a wide-char string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USE_INFO_0
        {
            public string ui0_local;
            public string ui0_remote;
        }

        /// <summary>
        /// Level-2 entry passed to NetUseAdd, so the Level argument there must be 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USE_INFO_2
        {
            public string ui2_local;
            public string ui2_remote;
            public string ui2_password;
            public uint ui2_status;
            public uint ui2_asg_type;
            public uint ui2_refcount;
            public uint ui2_usecount;
            public string ui2_username;
            public string ui2_domainname;
        }

        /// <summary>
        /// Level-1 entry of NetShareEnum: share name, type bits and remark.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        /// <summary>
        /// A class rather than a struct, so MapNetworkShare copies it into unmanaged memory by hand
        /// and passes that address in CONNECTDLGSTRUCT.lpConnRes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NETRESOURCE
        {
            public uint dwScope;
            public uint dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// cbStructure must hold this struct's own marshalled size, and lpConnRes points at a
        /// NETRESOURCE already in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CONNECTDLGSTRUCT
        {
            public uint cbStructure;
            public IntPtr hwndOwner;
            public IntPtr lpConnRes;
            public uint dwFlags;
            public uint dwDevNum;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetUseAdd(string UncServerName, uint Level, ref USE_INFO_2 Buf, out uint ParmError);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetUseDel(string UncServerName, string UseName, uint ForceCond);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetUseEnum(string UncServerName, uint Level, out IntPtr BufPtr, uint PreferedMaximumSize, out uint EntriesRead, out uint TotalEntries, ref uint ResumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetShareEnum(string ServerName, uint Level, out IntPtr BufPtr, uint PreferedMaximumSize, out uint EntriesRead, out uint TotalEntries, ref uint ResumeHandle);

        /// <summary>
        /// Frees the buffers NetUseEnum and NetShareEnum return; ReadBuffer is where that happens.
        /// </summary>
        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern uint WNetConnectionDialog1(ref CONNECTDLGSTRUCT lpConnDlgStruct);

        /// <summary>
        /// Copies the entries of a netapi32 buffer and frees it.
        /// </summary>
        public static List<T> ReadBuffer<T>(IntPtr buffer, uint count)
        {
            List<T> entries = new List<T>();
            try
            {
                // Entries lie back to back, so entry i starts at buffer + i * size; for example,
                // with 8-byte pointers a USE_INFO_0 is 16 bytes and entry 2 starts at offset 32.
                int size = Marshal.SizeOf(typeof(T));
                for (int i = 0; i < count; ++i)
                {
                    // PtrToStructure turns the string fields into managed strings, so the entries
                    // stay valid after the buffer is freed below.
                    entries.Add((T)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(T)));
                }
            }
            finally
            {
                // A zero buffer is not passed to NetApiBufferFree; the free runs even if a copy
                // throws.
                if (IntPtr.Zero != buffer) NetApiBufferFree(buffer);
            }
            return entries;
        }
    }

    public partial class NetworkUtilities
    {
        /// <summary>
        /// Connects this machine to a share (\\server\share) with the given account. With force,
        /// the machine's connections to the same server are dropped first: Windows allows only
        /// one set of credentials per server, and a connection under other credentials gives
        /// ERROR_SESSION_CREDENTIAL_CONFLICT.
        /// </summary>
        private static uint NetUseAdd(string share, string domain, string user, string password, bool force)
        {
            // Windows keeps one set of credentials per server, so with force every connection to
            // this server is dropped before connecting under the new account.
            if (force)
            {
                string[] tokens = Tokenize(share);
                // Takes the first token as the server and strips any directory separators left in
                // it, so it can be compared with the connection keys.
                string server = (0 < tokens.Length) ? tokens[0].Replace(Path.DirectorySeparatorChar.ToString(), string.Empty) : string.Empty;
                foreach (KeyValuePair<string, List<string>> connection in Connections(CurrentConnections()))
                {
                    // The server comparison ignores case.
                    if (0 != string.Compare(connection.Key, server, true)) continue;
                    foreach (string name in connection.Value)
                    {
                        // Rebuilds the connection's UNC name from the server and share; for
                        // example, key "nas" and name "public" give "\\nas\public" with '\' as
                        // separator. USE_LOTS_OF_FORCE drops the connection even while files on it
                        // are open, and the result is not checked.
                        NativeMethods.NetUseDel(null, string.Format(@"{0}{0}{1}{0}{2}", Path.DirectorySeparatorChar, connection.Key, name), NativeMethods.USE_LOTS_OF_FORCE);
                    }
                }
            }

            // ui2_local stays null, so the connection gets no drive letter.
            NativeMethods.USE_INFO_2 info = new NativeMethods.USE_INFO_2();
            info.ui2_remote = share;
            info.ui2_password = password;
            info.ui2_asg_type = NativeMethods.USE_DISKDEV;
            info.ui2_username = user;
            info.ui2_domainname = domain;
            uint parmError;
            // The Win32 code goes back to the caller unchanged, 0 on success; the index of a bad
            // parameter in parmError is not used.
            return NativeMethods.NetUseAdd(null, 2, ref info, out parmError);
        }

        /// <summary>
        /// The remote names (\\server\share) of this machine's network connections.
        /// </summary>
        private static List<string> CurrentConnections()
        {
            List<string> remotes = new List<string>();
            IntPtr buffer;
            uint read, total, resume = 0;
            // Level 0 fills USE_INFO_0 entries; resume starts at 0, which asks for the first
            // entries.
            uint result = NativeMethods.NetUseEnum(null, 0, out buffer, NativeMethods.MAX_PREFERRED_LENGTH, out read, out total, ref resume);
            // ERROR_MORE_DATA still delivers the entries counted in read, so those are used as
            // well; any other failure gives an empty list.
            if (NativeMethods.ERROR_SUCCESS == result || NativeMethods.ERROR_MORE_DATA == result)
            {
                foreach (NativeMethods.USE_INFO_0 use in NativeMethods.ReadBuffer<NativeMethods.USE_INFO_0>(buffer, read))
                {
                    remotes.Add(use.ui0_remote);
                }
            }
            return remotes;
        }

        /// <summary>
        /// Lists the shares of the server a path names, e.g. "\\?\UNC\192.0.2.1\" or "\\server\".
        /// </summary>
        public static NetworkShare[] NetworkShares(string unc)
        {
            string[] tokens = unc.Split(new char[] { Path.DirectorySeparatorChar, '?' }, StringSplitOptions.RemoveEmptyEntries);
            // When the first piece is "UNC" in any case, the server is the second piece; otherwise
            // it is the first.
            string server = (1 < tokens.Length && 0 == string.Compare(tokens[0], "UNC", true)) ? tokens[1] : tokens[0];

            IntPtr buffer;
            uint read, total, resume = 0;
            uint result = NativeMethods.NetShareEnum(server, 1, out buffer, NativeMethods.MAX_PREFERRED_LENGTH, out read, out total, ref resume);
            if (NativeMethods.ERROR_SUCCESS != result && NativeMethods.ERROR_MORE_DATA != result)
            {
                // Sets the failure and Win32 facility bits on the code: code 5 becomes 0x80070005,
                // which GetExceptionForHR turns into a matching exception.
                throw Marshal.GetExceptionForHR((int)result | unchecked((int)0x80070000));
            }

            List<NetworkShare> list = new List<NetworkShare>();
            foreach (NativeMethods.SHARE_INFO_1 info in NativeMethods.ReadBuffer<NativeMethods.SHARE_INFO_1>(buffer, read))
            {
                NetworkShare netshare = new NetworkShare();
                netshare.netname = info.shi1_netname;
                // The raw share type bits are cast to NetworkShareType unchanged; the remark is
                // not copied.
                netshare.stype = (NetworkShareType)info.shi1_type;
                list.Add(netshare);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Shows the system's "map network drive" dialog for the share, owned by the given window;
        /// the user picks the drive letter. Cancelling is not an error.
        /// </summary>
        public static void MapNetworkShare(string share, IntPtr hwnd)
        {
            NativeMethods.NETRESOURCE resource = new NativeMethods.NETRESOURCE();
            resource.dwType = NativeMethods.RESOURCETYPE_DISK;
            resource.lpRemoteName = share;

            // StructureToPtr needs unmanaged memory of the class's marshalled size to write into.
            IntPtr res = Marshal.AllocHGlobal(Marshal.SizeOf(resource));
            try
            {
                Marshal.StructureToPtr(resource, res, false);
                NativeMethods.CONNECTDLGSTRUCT dialog = new NativeMethods.CONNECTDLGSTRUCT();
                dialog.cbStructure = (uint)Marshal.SizeOf(dialog);
                dialog.hwndOwner = hwnd;
                dialog.lpConnRes = res;
                // CONNDLG_RO_PATH shows the share path read-only, so the user can choose only the
                // drive letter.
                dialog.dwFlags = NativeMethods.CONNDLG_RO_PATH;
                uint result = NativeMethods.WNetConnectionDialog1(ref dialog);
                // Success, uint.MaxValue (the dialog's -1 when the user closes it) and
                // ERROR_CANCELLED all return quietly; any other code throws.
                if (NativeMethods.ERROR_SUCCESS != result && uint.MaxValue != result && NativeMethods.ERROR_CANCELLED != result)
                {
                    throw Marshal.GetExceptionForHR((int)result | unchecked((int)0x80070000));
                }
            }
            finally
            {
                // DestroyStructure frees the unmanaged strings that StructureToPtr allocated for
                // the string fields, and must run before the block itself is freed.
                Marshal.DestroyStructure(res, typeof(NativeMethods.NETRESOURCE));
                Marshal.FreeHGlobal(res);
            }
        }
    }
}
