/*
 * Wraps Win32 networking calls through P/Invoke. Netapi32 lists the shares a server exposes, and
 * mpr.dll maps, queries and removes drive connections. The public methods marshal managed
 * arguments into the native layouts declared here. They return either managed copies of the
 * results or the raw Win32 result code, where 0 means success. EnumNetShares frees the buffer the
 * system allocated for it, and MapNetworkDrive keeps the password in unmanaged memory only for the
 * duration of the call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace QuateLix.Utilities
{
    public class NetworkAPI
    {

        #region API Constants

        public const int ERROR_SUCCESS = 0;

        public const int ERROR_ACCESS_DENIED = 5;

        public const int ERROR_NOT_AUTHENTICATED = 1244;

        public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        /// <summary>
        /// Passed as prefmaxlen so NetShareEnum sizes its buffer to hold every entry, letting one
        /// call return all shares without reusing resume_handle.
        /// </summary>
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;

        private const int NERR_Success = 0;

        private enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = 2116,
            NERR_DuplicateShare = 2118,
            NERR_BufTooSmall = 2123,
        }

        #endregion API Constants

        /// <summary>
        /// Releases a buffer that NetShareEnum allocated; it must receive the same pointer
        /// NetShareEnum returned.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Fills bufPtr with a system-allocated array of records at the requested level and sets
        /// entriesread to the number of records in it.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(
             StringBuilder ServerName,
             int level,
             ref IntPtr bufPtr,
             uint prefmaxlen,
             ref int entriesread,
             ref int totalentries,
             ref int resume_handle
             );


        //
        // Define the structure to hold the information.
        //
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;


            public SHARE_INFO_1(string sharename, uint sharetype, string remark)
            {
                this.shi1_netname = sharename;
                this.shi1_type = sharetype;
                this.shi1_remark = remark;
            }
            public override string ToString()
            {
                return shi1_netname;
            }
        }

        public enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_SPECIAL = 0x80000000
        }


        /// <summary>
        /// The field order and Unicode string marshaling mirror the native level-2 share record.
        /// Marshal.SizeOf of this layout is the stride used to walk the returned array, so adding,
        /// removing or reordering fields would misread the entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {

            public string shi2_netname;

            [MarshalAs(UnmanagedType.U4)]
            public Int32 shi2_type;

            public string shi2_remark;

            [MarshalAs(UnmanagedType.U4)]
            public Int32 shi2_permissions;

            [MarshalAs(UnmanagedType.U4)]
            public Int32 shi2_max_uses;

            [MarshalAs(UnmanagedType.U4)]
            public Int32 shi2_current_uses;

            public string shi2_path;

            public string shi2_passwd;
        }

        /// <summary>
        /// Returns one managed copy per share. An empty array means the call succeeded with no
        /// entries; null means NetShareEnum returned any nonzero code, so callers must handle both.
        /// </summary>
        public static SHARE_INFO_2[] EnumNetShares(string Server)
        {
            List<SHARE_INFO_2> ShareInfos = new List<SHARE_INFO_2>();
            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;
            int nStructSize = Marshal.SizeOf(typeof(SHARE_INFO_2));
            IntPtr bufPtr = IntPtr.Zero;
            StringBuilder server = new StringBuilder(Server);


            //
            // Call the NetShareEnum function; specify level 2.
            //

            int ret =
                NetShareEnum(server, 2, ref bufPtr, MAX_PREFERRED_LENGTH,
                    ref entriesread,
                    ref totalentries, ref resume_handle);

            //
            // If the call succeeds,
            //
            if (ret == 0)
            {
                // currentPtr advances by nStructSize per entry, so the third record is read at
                // bufPtr + 2 × nStructSize.
                IntPtr currentPtr = bufPtr;

                //
                // Loop through the entries;
                //  collect the information for each share.
                //
                try
                {
                    // PtrToStructure copies each string field into a managed string, so the
                    // collected entries stay valid after the buffer is freed in the finally block.
                    // That block runs even if marshaling throws.
                    for (int i = 0; (i < entriesread); i++)
                    {
                        //
                        // Get the structure at the appropriate offset 
                        //  within the buffer.
                        //

                        SHARE_INFO_2 shareInfo = (SHARE_INFO_2)Marshal.PtrToStructure(currentPtr, typeof(SHARE_INFO_2));
                        ShareInfos.Add(shareInfo);
                        // The offset is added through Int64 so the arithmetic works for both
                        // 32-bit and 64-bit addresses.
                        currentPtr = new IntPtr(currentPtr.ToInt64() + nStructSize);
                    }
                }
                finally
                {
                    //
                    // Free the allocated memory.
                    //
                    NetApiBufferFree(bufPtr);
                }

                return ShareInfos.ToArray();


            }

            return null;

        }


        /// <summary>
        /// Declared as a class rather than a struct so that passing it to WNetAddConnection2
        /// marshals a pointer to the record, as the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }


        public enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x0,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x1,
            RESOURCEDISPLAYTYPE_SERVER = 0x2,
            RESOURCEDISPLAYTYPE_SHARE = 0x3,
            RESOURCEDISPLAYTYPE_FILE = 0x4,
            RESOURCEDISPLAYTYPE_GROUP = 0x5,
            RESOURCEDISPLAYTYPE_NETWORK = 0x6,
            RESOURCEDISPLAYTYPE_ROOT = 0x7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x9,
            RESOURCEDISPLAYTYPE_TREE = 0xa,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0xb
        }

        /// <summary>
        /// Members after the first are numbered in sequence, so RESOURCE_GLOBALNET is 2 and
        /// RESOURCE_CONTEXT is 5.
        /// </summary>
        public enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x1,
            RESOURCE_GLOBALNET,
            RESOURCE_REMEMBERED,
            RESOURCE_RECENT,
            RESOURCE_CONTEXT
        }

        public enum ResourceType : int
        {
            RESOURCETYPE_ANY,
            RESOURCETYPE_DISK,
            RESOURCETYPE_PRINT,
            RESOURCETYPE_RESERVED
        }

        public enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// Combines 0x1, 0x2 and 0x10 into 0x13, leaving out RESOURCEUSAGE_NOLOCALDEVICE and
            /// RESOURCEUSAGE_SIBLING.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, IntPtr lpPassword, string lpUsername, int dwFlags);

        public const uint USE_NOFORCE = 0;
        public const uint USE_FORCE = 1;

        public const uint USE_LOTS_OF_FORCE = 2;

        const int CONNECT_UPDATE_PROFILE = 0x00000001;
        const int CONNECT_INTERACTIVE = 0x00000008;
        const int CONNECT_REDIRECT = 0x00000080;
        const int CONNECT_CMD_SAVECRED = 0x00001000;

        /// <summary>
        /// Connects drive (for example "Z:") to the share at unc as user and returns the Win32
        /// result code. Only dwType, the local and remote names and the provider are set; the other
        /// NETRESOURCE fields keep their zero defaults.
        /// </summary>
        public static int MapNetworkDrive(string unc, string drive, string user, SecureString password, bool savecredentials)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = NetworkAPI.ResourceType.RESOURCETYPE_DISK;
            nr.lpLocalName = drive;
            nr.lpRemoteName = unc;
            nr.lpProvider = null;
            // The password is copied into unmanaged Unicode memory only for the native call. The
            // finally block zeroes and frees that memory whether the call returns or throws.
            IntPtr passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                // The conditional binds more loosely than '|'. When credentials are saved, only
                // CONNECT_CMD_SAVECRED (0x1000) is passed; otherwise the flags are
                // CONNECT_UPDATE_PROFILE | CONNECT_REDIRECT (0x81).
                return WNetAddConnection2(nr, passwordPtr, user, savecredentials ? NetworkAPI.CONNECT_CMD_SAVECRED : NetworkAPI.CONNECT_UPDATE_PROFILE | NetworkAPI.CONNECT_REDIRECT);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }
        }

        [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        public static string GetConnectionPath(string local)
        {
            // length starts equal to the builder's capacity and is passed by reference, so the
            // native call knows how many characters it may write.
            int length = 255;
            StringBuilder target = new StringBuilder(length);
            WNetGetConnection(local, target, ref length);
            return target.ToString();
        }

        [DllImport("Mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WNetCancelConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string Name,
            bool ForceCond
        );

        /// <summary>
        /// UseName is the local device or remote name to cancel. Passing true forces the disconnect
        /// even when files are open on the connection, and the Win32 result code is returned.
        /// </summary>
        public static int DeleteConnection(string UncServerName, string UseName)
        {
            int iRetval = WNetCancelConnection(UseName, true);
            return iRetval;
        }
    }
}
