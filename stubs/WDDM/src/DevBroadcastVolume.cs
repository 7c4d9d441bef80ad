// Stand-in for the drive manager's copy of the Win32 DEV_BROADCAST_VOLUME structure
// (WDDM.DevBroadcastVolume), read from the lParam of WM_DEVICECHANGE.
using System.Runtime.InteropServices;

namespace WDDM
{
    [StructLayout(LayoutKind.Sequential)]
    public struct DevBroadcastVolume
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        /// <summary>Bit 0 is drive A:, bit 1 is B: and so on.</summary>
        public int dbcv_unitmask;
        public short dbcv_flags;
    }
}
