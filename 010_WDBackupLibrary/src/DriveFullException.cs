/*
 * IOException whose HResult carries Win32 code 39 wrapped as an HRESULT, 0x80070027.
 */
using System.IO;

namespace WDBackupLibrary
{
    class DriveFullException : IOException
    {
        public DriveFullException()
        {
            HResult = Macros.HRESULT_FROM_WIN32( Macros.ERROR_HANDLE_DISK_FULL );
        }
    }
}
