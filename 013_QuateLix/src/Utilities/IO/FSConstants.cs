/*
 * Collects Win32 numbers for disk and volume work: partition styles, MBR partition type codes,
 * CreateFile access, creation and share flags, device type numbers, and the device I/O control
 * codes built from them. The control codes are static fields computed by CTL_CODE when the class
 * is first used, since a const cannot call a method. The private method and access constants exist
 * only to feed those calls.
 */
using System;

namespace QuateLix.Utilities.IO
{
    /// <summary>
    /// Constants used when using FileSystem class and related methods.
    /// If you need more of these, copy their use from Pinvoke.net.
    /// </summary>
    internal class FSConstants {
        // ------------------- defines  ------------------------
        //
        //  Values used in the DriveLayoutInfo.PartitionStyle field, and thus
        //  indicating which member of the union is meaningful.
        //
        public const int PARTITION_STYLE_MBR = 0x00;
        /// <summary>
        /// The style values run 0, 1, 2, one per layout kind; RAW marks a disk with neither an MBR
        /// nor a GPT layout, so neither union member applies.
        /// </summary>
        public const int PARTITION_STYLE_GPT = 0x01;
        public const int PARTITION_STYLE_RAW = 0x02;

        //
        // Partition Types.
        //
        public const byte PARTITION_ENTRY_UNUSED = ((byte)0x00); // Entry unused
        public const byte PARTITION_FAT_12 = ((byte)0x01); // 12-bit FAT entries
        public const byte PARTITION_XENIX_1 = ((byte)0x02); // Xenix
        public const byte PARTITION_XENIX_2 = ((byte)0x03); // Xenix
        public const byte PARTITION_FAT_16 = ((byte)0x04); // 16-bit FAT entries
        public const byte PARTITION_EXTENDED = ((byte)0x05); // Extended partition entry
        public const byte PARTITION_HUGE = ((byte)0x06); // Huge partition MS-DOS V4
        public const byte PARTITION_IFS = ((byte)0x07); // IFS Partition
        public const byte PARTITION_OS2BOOTMGR = ((byte)0x0A); // OS/2 Boot Manager/OPUS/Coherent swap
        public const byte PARTITION_FAT32 = ((byte)0x0B); // FAT32
        public const byte PARTITION_FAT32_XINT13 = ((byte)0x0C); // FAT32 using extended int13 services
        public const byte PARTITION_XINT13 = ((byte)0x0E); // Win95 partition using extended int13 services
        public const byte PARTITION_XINT13_EXTENDED = ((byte)0x0F); // Same as type 5 but uses extended int13 services
        public const byte PARTITION_PREP = ((byte)0x41); // PowerPC Reference Platform (PReP) Boot Partition
        public const byte PARTITION_LDM = ((byte)0x42); // Logical Disk Manager partition
        public const byte PARTITION_UNIX = ((byte)0x63); // Unix
        /// <summary>
        /// VALID_NTFT covers both top bits, while PARTITION_NTFT below is the top bit alone: for a
        /// type byte of 0x87, 0x87 &amp; 0x80 is nonzero, so the NTFT flag is set, and 0x87 &amp;
        /// ~0xC0 leaves 0x07, the IFS code.
        /// </summary>
        public const byte VALID_NTFT = ((byte)0xC0); // NTFT uses high order bits

        //
        // The high bit of the partition type code indicates that a partition
        // is part of an NTFT mirror or striped array.
        //
        public const byte PARTITION_NTFT = ((byte)0x80); // NTFT partition

        // ------------------- defines  ------------------------

        /// <summary>
        /// /DDK/winddk/7600.16385.1/inc/api/winioctl.h
        /// </summary>
        private const uint METHOD_NEITHER = 3;
        /// <summary>
        /// Transfer methods fill the low two bits of a control code: 0 for buffered, 3 for neither.
        /// </summary>
        private const uint METHOD_BUFFERED = 0;

        /// <summary>
        /// Access values are shifted into bits 14 and 15; FILE_SPECIAL_ACCESS equals
        /// FILE_ANY_ACCESS, so both add 0, while read | write is 3 and sets both bits, 0xC000.
        /// </summary>
        private const uint FILE_ANY_ACCESS = 0;
        private const uint FILE_SPECIAL_ACCESS = (FILE_ANY_ACCESS);
        private const uint FILE_READ_ACCESS = (0x0001);     // file & pipe
        private const uint FILE_WRITE_ACCESS = (0x0002);    // file & pipe

        /// <summary>
        /// GENERIC_READ and GENERIC_WRITE are separate high bits, combined with | for read-write
        /// access.
        /// </summary>
        public const Int16 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        public const Int16 INVALID_HANDLE_VALUE = -1;
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Creation dispositions are one choice, not bits: CREATE_NEW | CREATE_ALWAYS gives 3,
        /// which is OPEN_EXISTING, so exactly one is passed.
        /// </summary>
        public const UInt32 CREATE_NEW = 1;
        public const UInt32 CREATE_ALWAYS = 2;
        public const UInt32 OPEN_EXISTING = 3;

        // Share Modes
        public const UInt32 FILE_SHARE_READ = 0x00000001;
        /// <summary>
        /// Share modes are bit flags meant to be OR'd: read | write gives 3, and adding delete
        /// gives 7.
        /// </summary>
        public const UInt32 FILE_SHARE_WRITE = 0x00000002;
        public const UInt32 FILE_SHARE_DELETE = 0x00000004;
        public const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
        public const UInt32 FILE_READ_ATTRIBUTES = (0x0080);   // all
        public const UInt32 FILE_WRITE_ATTRIBUTES = (0x0100);   // all
        /// <summary>
        /// An error number rather than a flag, so it is tested with equality, not with a mask.
        /// </summary>
        public const uint ERROR_INSUFFICIENT_BUFFER = 122;
        
        /// <summary>
        /// Device types fill the top 16 bits of a control code; the numbering skips 60 and 61, so
        /// the list cannot be treated as contiguous.
        /// </summary>
        public const uint FILE_DEVICE_BEEP = 1;
        public const uint FILE_DEVICE_CD_ROM = 2;
        public const uint FILE_DEVICE_CD_ROM_FILE_SYSTEM = 3;
        public const uint FILE_DEVICE_CONTROLLER = 4;
        public const uint FILE_DEVICE_DATALINK = 5;
        public const uint FILE_DEVICE_DFS = 6;
        public const uint FILE_DEVICE_DISK = 7;
        public const uint FILE_DEVICE_DISK_FILE_SYSTEM = 8;
        public const uint FILE_DEVICE_FILE_SYSTEM = 9;
        public const uint FILE_DEVICE_INPORT_PORT = 10;
        public const uint FILE_DEVICE_KEYBOARD = 11;
        public const uint FILE_DEVICE_MAILSLOT = 12;
        public const uint FILE_DEVICE_MIDI_IN = 13;
        public const uint FILE_DEVICE_MIDI_OUT = 14;
        public const uint FILE_DEVICE_MOUSE = 15;
        public const uint FILE_DEVICE_MULTI_UNC_PROVIDER = 16;
        public const uint FILE_DEVICE_NAMED_PIPE = 17;
        public const uint FILE_DEVICE_NETWORK = 18;
        public const uint FILE_DEVICE_NETWORK_BROWSER = 19;
        public const uint FILE_DEVICE_NETWORK_FILE_SYSTEM = 20;
        public const uint FILE_DEVICE_NULL = 21;
        public const uint FILE_DEVICE_PARALLEL_PORT = 22;
        public const uint FILE_DEVICE_PHYSICAL_NETCARD = 23;
        public const uint FILE_DEVICE_PRINTER = 24;
        public const uint FILE_DEVICE_SCANNER = 25;
        public const uint FILE_DEVICE_SERIAL_MOUSE_PORT = 26;
        public const uint FILE_DEVICE_SERIAL_PORT = 27;
        public const uint FILE_DEVICE_SCREEN = 28;
        public const uint FILE_DEVICE_SOUND = 29;
        public const uint FILE_DEVICE_STREAMS = 30;
        public const uint FILE_DEVICE_TAPE = 31;
        public const uint FILE_DEVICE_TAPE_FILE_SYSTEM = 32;
        public const uint FILE_DEVICE_TRANSPORT = 33;
        public const uint FILE_DEVICE_UNKNOWN = 34;
        public const uint FILE_DEVICE_VIDEO = 35;
        public const uint FILE_DEVICE_VIRTUAL_DISK = 36;
        public const uint FILE_DEVICE_WAVE_IN = 37;
        public const uint FILE_DEVICE_WAVE_OUT = 38;
        public const uint FILE_DEVICE_8042_PORT = 39;
        public const uint FILE_DEVICE_NETWORK_REDIRECTOR = 40;
        public const uint FILE_DEVICE_BATTERY = 41;
        public const uint FILE_DEVICE_BUS_EXTENDER = 42;
        public const uint FILE_DEVICE_MODEM = 43;
        public const uint FILE_DEVICE_VDM = 44;
        public const uint FILE_DEVICE_MASS_STORAGE = 45;
        public const uint FILE_DEVICE_SMB = 46;
        public const uint FILE_DEVICE_KS = 47;
        public const uint FILE_DEVICE_CHANGER = 48;
        public const uint FILE_DEVICE_SMARTCARD = 49;
        public const uint FILE_DEVICE_ACPI = 50;
        public const uint FILE_DEVICE_DVD = 51;
        public const uint FILE_DEVICE_FULLSCREEN_VIDEO = 52;
        public const uint FILE_DEVICE_DFS_FILE_SYSTEM = 53;
        public const uint FILE_DEVICE_DFS_VOLUME = 54;
        public const uint FILE_DEVICE_SERENUM = 55;
        public const uint FILE_DEVICE_TERMSRV = 56;
        public const uint FILE_DEVICE_KSEC = 57;
        public const uint FILE_DEVICE_FIPS = 58;
        public const uint FILE_DEVICE_INFINIBAND = 59;
        public const uint FILE_DEVICE_VMBUS = 62;
        public const uint FILE_DEVICE_CRYPT_PROVIDER = 63;
        public const uint FILE_DEVICE_WPD = 64;
        public const uint FILE_DEVICE_BLUETOOTH = 65;
        /// <summary>
        /// These aliases set the device type of the IOCTL_ codes below: 7 for disk requests, 45 for
        /// storage requests.
        /// </summary>
        public const uint IOCTL_DISK_BASE = FILE_DEVICE_DISK;
        public const uint IOCTL_STORAGE_BASE = FILE_DEVICE_MASS_STORAGE;

        /// <summary>
        /// Packs device type into bits 16 to 31, access into 14 and 15, function into 2 to 13 and
        /// method into 0 and 1. Nothing is masked, so Function must stay below 0x1000 and Method
        /// and Access below 4, or their bits spill into the next field.
        /// </summary>
        private static uint CTL_CODE( uint DeviceType, uint Function, uint Method, uint Access ) {
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }

        /// <summary>
        /// The FSCTL_ codes pass 9, the value of FILE_DEVICE_FILE_SYSTEM, as a literal; here (9
        /// &lt;&lt; 16) | (0 &lt;&lt; 14) | (27 &lt;&lt; 2) | 3 gives 0x9006F.
        /// </summary>
        public static uint FSCTL_GET_VOLUME_BITMAP = CTL_CODE( 9, 27, METHOD_NEITHER, FILE_ANY_ACCESS );
        public static uint FSCTL_GET_RETRIEVAL_POINTERS = CTL_CODE( 9, 28, METHOD_NEITHER, FILE_ANY_ACCESS );
        public static uint FSCTL_MOVE_FILE = CTL_CODE( 9, 29, METHOD_BUFFERED, FILE_SPECIAL_ACCESS );
        /// <summary>
        /// With the buffered method and no access bits, this works out to 0x90000 | (6 &lt;&lt; 2)
        /// = 0x90018.
        /// </summary>
        public static uint FSCTL_LOCK_VOLUME = CTL_CODE( 9, 6, METHOD_BUFFERED, FILE_ANY_ACCESS );
        public static uint FSCTL_UNLOCK_VOLUME = CTL_CODE( 9, 7, METHOD_BUFFERED, FILE_ANY_ACCESS );
        public static uint FSCTL_DISMOUNT_VOLUME = CTL_CODE( 9, 8, METHOD_BUFFERED, FILE_ANY_ACCESS );
        /// <summary>
        /// Storage base 45 is 0x2D, and function 0x420 shifted left by 2 is 0x1080, giving
        /// 0x2D1080.
        /// </summary>
        public static uint IOCTL_STORAGE_GET_DEVICE_NUMBER = CTL_CODE( IOCTL_STORAGE_BASE, 0x0420, METHOD_BUFFERED, FILE_ANY_ACCESS );
        /// <summary>
        /// Read access alone adds 0x4000: (7 &lt;&lt; 16) | 0x4000 | (3 &lt;&lt; 2) = 0x7400C.
        /// </summary>
        public static uint IOCTL_DISK_GET_DRIVE_LAYOUT = CTL_CODE( IOCTL_DISK_BASE, 0x0003, METHOD_BUFFERED, FILE_READ_ACCESS );
        /// <summary>
        /// Read | write access adds 0xC000, so this code is 0x7C054 and the create-disk code below
        /// is 0x7C058.
        /// </summary>
        public static uint IOCTL_DISK_SET_DRIVE_LAYOUT_EX = CTL_CODE( IOCTL_DISK_BASE, 0x0015, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS );
        public static uint IOCTL_DISK_CREATE_DISK = CTL_CODE( IOCTL_DISK_BASE, 0x0016, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS );
        public static uint IOCTL_DISK_GET_LENGTH_INFO = CTL_CODE( IOCTL_DISK_BASE, 0x0017, METHOD_BUFFERED, FILE_READ_ACCESS );
        public static uint IOCTL_DISK_UPDATE_PROPERTIES = CTL_CODE( IOCTL_DISK_BASE, 0x0050, METHOD_BUFFERED, FILE_ANY_ACCESS );

    }
}
