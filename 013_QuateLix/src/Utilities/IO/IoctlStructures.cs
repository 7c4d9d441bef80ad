using System.Runtime.InteropServices;

namespace QuateLix.Utilities.IO
{
    /// <summary>
    /// PARTITION_STYLE: which member of the MBR/GPT union of the disk structures is meaningful
    /// (the values of FSConstants.PARTITION_STYLE_*).
    /// </summary>
    public enum PartitionStyle : int
    {
        PartitionStyleMBR = FSConstants.PARTITION_STYLE_MBR,
        PartitionStyleGPT = FSConstants.PARTITION_STYLE_GPT,
        PartitionStyleRaw = FSConstants.PARTITION_STYLE_RAW
    }

    /// <summary>
    /// GET_LENGTH_INFORMATION, returned by IOCTL_DISK_GET_LENGTH_INFO: the size in bytes of a disk
    /// or partition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GetLengthInformation
    {
        public long Length;
    }

    /// <summary>
    /// STORAGE_DEVICE_NUMBER, returned by IOCTL_STORAGE_GET_DEVICE_NUMBER: DeviceNumber is the N
    /// of \\.\PhysicalDriveN.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StorageDeviceNumber
    {
        public uint DeviceType;
        public uint DeviceNumber;
        public uint PartitionNumber;
    }
}
