/*
 * Holds Win32 error numbers and severity and facility constants, and packs them into 32-bit
 * HRESULT values using the layout described below; DriveFullException uses HRESULT_FROM_WIN32 to
 * set its HResult.
 */
using System.Linq;

namespace WDBackupLibrary
{
    public static class Macros
    {
        /////////////////////////
        //    STATUS CODES     //
        /////////////////////////

        //
        // Values are 32 bit values laid out as follows:
        //
        //  3 3 2 2 2 2 2 2 2 2 2 2 1 1 1 1 1 1 1 1 1 1
        //  1 0 9 8 7 6 5 4 3 2 1 0 9 8 7 6 5 4 3 2 1 0 9 8 7 6 5 4 3 2 1 0
        // +---+-+-+-----------------------+-------------------------------+
        // |Sev|C|R|     Facility          |               Code            |
        // +---+-+-+-----------------------+-------------------------------+
        //
        // where
        //
        //      Sev - is the severity code
        //
        //          00 - Success
        //          01 - Error
        //
        public const uint SEVERITY_SUCCESS       = (0x0);
        public const uint SEVERITY_ERROR         = (0x1);

        //
        //      Facility (lower 12 bits) - is the facility code
        //
        public const uint FACILITY_WIN32         = (0x7);
        public const uint FACILITY_ITF           = (0x4);

		public const uint ERROR_SHARING_VIOLATION  = 32;
		public const uint ERROR_LOCK_VIOLATION     = 33;
		public const uint ERROR_HANDLE_DISK_FULL   = 39;
		public const uint ERROR_DISK_FULL          = 112;
		public const uint INVALID_FILE_ATTRIBUTES  = 0xFFFFFFFF;
		public const uint ERROR_SUCCESS            = 0;
		public const uint ERROR_IO_PENDING         = 997;
		public const uint ERROR_LOGON_FAILURE      = 1326;

        //
        // HRESULTs
        //

        //
        // Create an HRESULT value from component pieces
        //
        public static int HRESULT_FROM_WIN32(uint code)
        {
            // A code that is zero or already has its top bit set (for example 0xFFFFFFFF, which
            // casts to -1) is returned unchanged. Otherwise only the low 16 bits are kept,
            // facility 7 goes into bits 16 to 26, and the severity bit is set: 32 becomes
            // 0x80070020, a negative int.
            return (int)( ( (int)code <= 0 ) 
                          ? code 
                          : ( ( code & 0x0000FFFF ) | ( FACILITY_WIN32 << 16 ) | 0x80000000 ) 
                        );
        }

        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        {
            // The code is not masked, so any bits above 16 overlap the facility field;
            // MAKE_HRESULT(SEVERITY_ERROR, FACILITY_ITF, 0x200) gives 0x80040200.
            return (int)( ( sev << 31 ) | ( fac << 16 ) | ( code ) );
        }
    }
}
