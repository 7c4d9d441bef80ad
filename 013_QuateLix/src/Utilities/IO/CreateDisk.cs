using System;
using System.Runtime.InteropServices;

namespace QuateLix.Utilities.IO {

    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa363205(v=vs.85).aspx
    internal class CreateDisk {

        /// <summary>
        /// 4 bytes of style plus the largest union member, the GPT part (16-byte GUID + 4-byte
        /// count), gives 24.
        /// </summary>
        public const int StructureSize = 24;

        protected PartitionStyle _partitionStyle;
        protected uint _mbrSignature;
        protected Guid _gptDiskId;
        protected uint _gptMaxPartitionCount;

        public CreateDisk( PartitionStyle partitionStyle ) {
            _partitionStyle = partitionStyle;
        }

        /// <summary>
        /// Gets or sets the MBR signature for the disk.  Only valid if the PartitionStyle is MBR.
        /// </summary>
        public uint MbrSignature {
            get { return _mbrSignature; }
            set { _mbrSignature = value; }
        }

        /// <summary>
        /// Gets or sets the Guid for the disk. Only valid if the PartitionStyle is GPT.
        /// </summary>
        public Guid GptDiskId {
            get { return _gptDiskId; }
            set { _gptDiskId = value; }
        }

        /// <summary>
        /// Gets or sets the maximum number of partitions allowed for GPT.  Only valid
        /// if the PartitionStyle is GPT.  Specifying 0 will use the drivers default, if
        /// one is specified.
        /// </summary>
        public uint GptMaxPartitionCount {
            get { return _gptMaxPartitionCount; }
            set { _gptMaxPartitionCount = value; }
        }

        public IntPtr GetIntPtr() {
            // The caller owns this unmanaged block and must release it with Marshal.FreeHGlobal.
            IntPtr retVal = Marshal.AllocHGlobal( CreateDisk.StructureSize );
            this.WriteIntPtr( retVal, 0 );
            return retVal;
        }

        public void WriteIntPtr( IntPtr ptr, int offset ) {
            // The style sits at offset 0, and the union starts at offset 4 for every style.
            Marshal.WriteInt32( ptr, offset, (int)_partitionStyle ); offset += 4;
            if ( PartitionStyle.PartitionStyleMBR == _partitionStyle ) {
                Marshal.WriteInt32( ptr, offset, (int)_mbrSignature ); offset += 4;
            } else if ( PartitionStyle.PartitionStyleGPT == _partitionStyle ) {
                // Guid.ToByteArray stores the first three fields little-endian, which is the GUID
                // layout Windows expects in memory.
                byte[] guidBuffer = _gptDiskId.ToByteArray();
                for ( int i = 0; i < guidBuffer.Length; i++ ) {
                    Marshal.WriteByte( ptr, offset + i, guidBuffer[i] );
                }
                offset += 16;
                Marshal.WriteInt32( ptr, offset, (int)_gptMaxPartitionCount ); offset += 4;
            } else {
                // For any style other than MBR or GPT, only a single zero byte is written at the
                // start of the union.
                Marshal.WriteByte( ptr, offset, (byte)0x00 ); offset += 4;
            }
        }
    }
}
