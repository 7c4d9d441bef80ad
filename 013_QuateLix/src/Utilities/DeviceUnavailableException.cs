/*
 * Exception naming an unavailable device and carrying the HRESULT of the last Win32 error, read
 * when the exception is constructed.
 */
using System;
using System.Runtime.InteropServices;
using WDUtilities;


namespace QuateLix.Utilities
{
    public class DeviceUnavailableException : Exception
    {

        public DeviceUnavailableException(string device)
        {
            Device = device;
            hrError = Marshal.GetHRForLastWin32Error();
        }
        public string Device { get; private set; }
        public int hrError { get; private set; }
    }

}
