using System;
using System.Runtime.InteropServices;

namespace QuateLix
{
    /// <summary>Processor architectures reported by GetSystemInfo.</summary>
    public enum ProcessorArch : uint
    {
        PROCESSOR_ARCHITECTURE_AMD64 = 9
    }

    /// <summary>Product types reported in OSVERSIONINFOEX.wProductType.</summary>
    public enum TypeOfOS : uint
    {
        VER_NT_WORKSTATION = 1
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemInfo
    {
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public UIntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }

    /// <summary>
    /// Native Windows functions used by the program. On other systems the queries answer with
    /// empty structures, so callers that read them for every platform keep working.
    /// </summary>
    public static partial class WinApi
    {
        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVersionExW")]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX info);

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        private static extern void GetNativeSystemInfo(out SystemInfo info);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int NativeGetSystemMetrics(int index);

        public static OSVERSIONINFOEX GetVersionInfo()
        {
            OSVERSIONINFOEX info = new OSVERSIONINFOEX();
            info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            if (IsWindows)
            {
                GetVersionEx(ref info);
            }
            return info;
        }

        public static SystemInfo GetWindowsSystemInfo()
        {
            SystemInfo info = new SystemInfo();
            if (IsWindows)
            {
                GetNativeSystemInfo(out info);
            }
            return info;
        }

        public static int GetSystemMetrics(int index)
        {
            return IsWindows ? NativeGetSystemMetrics(index) : 0;
        }
    }
}
