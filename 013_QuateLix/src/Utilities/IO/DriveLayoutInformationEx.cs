using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace QuateLix.Utilities.IO
{
    /// <summary>
    /// The layout of the memory buffers passed to various Windows API functions (DeviceIoControl). 
    /// This utility class encapsulates all call specifics.
    /// </summary>
    internal class DriveLayoutInformationEx {

        /// <summary>
        /// Covers the 48-byte header plus room for one partition entry. Each further partition adds
        /// PartitionInformationEx.StructureSize.
        /// </summary>
        public const int StuctureSize = 192;

        protected PartitionStyle _partitionStyle;
        protected uint _partitionCount;
        protected uint _mbrSignature;
        protected Guid _gptDiskId;
        protected ulong _gptStartingUsableOffset;
        protected ulong _gptUsableLength;
        protected uint _gptMaxPartitionCount;

        protected List<PartitionInformationEx> _partitionInfo;

        /// <summary>
        /// Constructs an instance for you.
        /// </summary>
        /// <param name="partitionCount">The number of partitions in the _partitionInfo array.  Can be 
        /// less than or equal to the actual array size.</param>
        public DriveLayoutInformationEx( PartitionStyle partitionStyle, uint partitionCount ) {
            // Creates partitionCount entries of the same style, numbered from 1.
            _partitionStyle = partitionStyle;
            _partitionCount = partitionCount;
            _partitionInfo = new List<PartitionInformationEx>();
            for ( uint i = 0; i < partitionCount; i++ ) {
                PartitionInformationEx info = new PartitionInformationEx();
                info.Style = partitionStyle;
                info.PartitionNumber = i + 1;
                _partitionInfo.Add( info );
            }
        }

        /// <summary>
        /// Gets the number of bytes allocated for this structure.
        /// </summary>
        public uint Size {
            // Assumes at least one partition. For example, 4 partitions need 192 + 3 *
            // PartitionInformationEx.StructureSize bytes.
            get { return DriveLayoutInformationEx.StuctureSize + ((_partitionCount - 1) * PartitionInformationEx.StructureSize); }
        }

        public PartitionInformationEx this[int index] {
            get { return _partitionInfo[index]; }
        }

        /// <summary>
        /// Gets the style of the partition.
        /// </summary>
        public PartitionStyle Style {
            get { return _partitionStyle; }
        }

        /// <summary>
        /// Gets the number of partitions to be passed to the API. This is the 
        /// number of partitions that are valid (which does not mean that they have
        /// values set in the PartitionInformation array).  This can be less than or
        /// equal to the actual array size, which is defined at class creation.
        /// </summary>
        public uint PartitionCount {
            get { return _partitionCount; }
        }

        /// <summary>
        /// Gets or sets the disk signature (MBR style). You will need to use the CreateDisk
        /// function to change the MBR signature if creation is needed (it is only valid
        /// for formatted disks).
        /// </summary>
        public uint MbrSignature {
            get { return _mbrSignature; }
            set { _mbrSignature = value; }
        }

        /// <summary>
        /// Gets or sets the disk id (GPT style).
        /// </summary>
        public Guid GptDiskId {
            get { return _gptDiskId; }
            set { _gptDiskId = value; }
        }

        public ulong GptStartingUsableOffset {
            get { return _gptStartingUsableOffset; }
            set { _gptStartingUsableOffset = value; }
        }

        public ulong GptUsableLength {
            get { return _gptUsableLength; }
            set { _gptUsableLength = value; }
        }

        public uint GptMaxPartitionCount {
            get { return _gptMaxPartitionCount; }
            set { _gptMaxPartitionCount = value; }
        }

        /// <summary>
        /// Write the buffer to memory and send the out parameter.
        /// </summary>
        public IntPtr GetIntPtr() {
            // The block has the same size as Size. The caller owns it and must release it with
            // Marshal.FreeHGlobal.
            IntPtr retVal = Marshal.AllocHGlobal( DriveLayoutInformationEx.StuctureSize + ((int)(_partitionCount - 1) * PartitionInformationEx.StructureSize) );
            this.WriteIntPtr( retVal, 0 );
            return retVal;
        }

        /// <summary>
        /// Write the buffer to memory and send the out parameter.
        /// </summary>
        public void WriteIntPtr( IntPtr ptr, int offset ) {
            // The partition entries always start 48 bytes after the header start. That is 8 bytes
            // of style and count plus a 40-byte union, whichever style is written.
            int partitionEntryOffset = offset + 48;
            Marshal.WriteInt32( ptr, offset, (int)_partitionStyle ); offset += 4;
            Marshal.WriteInt32( ptr, offset, (int)_partitionCount ); offset += 4;
            if ( PartitionStyle.PartitionStyleMBR == _partitionStyle ) {
                Marshal.WriteInt32( ptr, offset, (int)_mbrSignature ); offset += 4;
            } else if ( PartitionStyle.PartitionStyleGPT == _partitionStyle ) {
                byte[] guidBuffer = _gptDiskId.ToByteArray();
                for ( int i = 0; i < guidBuffer.Length; i++ ) {
                    // offset moves one byte at a time, so it ends 16 bytes further on, where the
                    // GPT offsets begin.
                    Marshal.WriteByte( ptr, offset, guidBuffer[i] ); offset++;
                }
                Marshal.WriteInt64( ptr, offset, (Int64)_gptStartingUsableOffset ); offset += 8;
                Marshal.WriteInt64( ptr, offset, (Int64)_gptUsableLength ); offset += 8;
                Marshal.WriteInt32( ptr, offset, (int)_gptMaxPartitionCount ); offset += 4;
            } else {
                Marshal.WriteByte( ptr, offset, (byte)0x00 ); offset += 4;
            }
            // Jumps past any union bytes that were not written, so the entries land at the fixed
            // position.
            offset = partitionEntryOffset;
            // Only the first _partitionCount entries are written, and entries are laid end to end.
            for( int i = 0; i < (long)_partitionCount; i++){
                _partitionInfo[i].WriteIntPtr(ptr, offset);
                offset += PartitionInformationEx.StructureSize;
            }
        }
    }
}
