/*
 * Turns a partition description into a fixed 144-byte unmanaged layout for native calls. The
 * properties only hold values. WriteIntPtr lays them out at fixed byte offsets: a shared header
 * comes first, and what follows it depends on Style. GetIntPtr allocates a fresh buffer and fills
 * it from offset zero.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateLix.Utilities.IO
{
    // DISK PARTITION
    internal class PartitionInformationEx
	{
		/// <summary>
		/// Byte size of one written record; the GPT name ends exactly here, since 72 + 36 * 2 =
		/// 144.
		/// </summary>
		public const int StructureSize = 144;

		/// <summary>
		/// Selects which branch of WriteIntPtr fills bytes 32 onward, so set it before writing.
		/// </summary>
		protected PartitionStyle _style;
		protected ulong _startingOffset;
		protected ulong _partitionLength;
		protected uint _partitionNumber;
		protected byte _rewritePartition;
		protected byte _mbrPartitionType;
		protected byte _mbrBootIndicator;
		protected byte _mbrRecognizedPartition;
		protected uint _mbrHiddenSectors;
		protected Guid _gprPartitionType;
		protected Guid _gptPartitionId;
		protected ulong _gptAttributes;
		protected string _gptName;

		public PartitionInformationEx() { }

		public PartitionStyle Style
		{
			get { return _style; }
			set { _style = value; }
		}

		public ulong StartingOffset
		{
			get { return _startingOffset; }
			set { _startingOffset = value; }
		}

		public ulong PartitionLength
		{
			get { return _partitionLength; }
			set { _partitionLength = value; }
		}

		public uint PartitionNumber
		{
			get { return _partitionNumber; }
			set { _partitionNumber = value; }
		}

		public byte RewritePartition
		{
			get { return _rewritePartition; }
			set { _rewritePartition = value; }
		}

		public byte MbrPartitionType
		{
			get { return _mbrPartitionType; }
			set { _mbrPartitionType = value; }
		}

		public byte MbrBootIndicator
		{
			get { return _mbrBootIndicator; }
			set { _mbrBootIndicator = value; }
		}

		public byte MbrRecognizedPartition
		{
			get { return _mbrRecognizedPartition; }
			set { _mbrRecognizedPartition = value; }
		}

		public uint MbrHiddenSectors
		{
			get { return _mbrHiddenSectors; }
			set { _mbrHiddenSectors = value; }
		}

		// GPT Partition Type
		public Guid GprPartitionType
		{
			get { return _gprPartitionType; }
			set { _gprPartitionType = value; }
		}

		public Guid GptPartitionId
		{
			get { return _gptPartitionId; }
			set { _gptPartitionId = value; }
		}

		public ulong GptAttributes
		{
			get { return _gptAttributes; }
			set { _gptAttributes = value; }
		}

		public string GptName
		{
			get { return _gptName; }
			set { _gptName = value; }
		}

		/// <summary>
		/// The buffer comes from Marshal.AllocHGlobal, so the caller owns it and must release it
		/// with Marshal.FreeHGlobal.
		/// </summary>
		public IntPtr GetIntPtr()
		{
			IntPtr ptr = Marshal.AllocHGlobal(PartitionInformationEx.StructureSize);

			WriteIntPtr(ptr, 0);

			return ptr;
		}

		/// <summary>
		/// Writes into existing memory starting at offset, so the caller must make sure at least
		/// StructureSize bytes are available from there; no bounds are checked.
		/// </summary>
		public void WriteIntPtr(IntPtr ptr, int offset)
		{
			Marshal.WriteInt32(ptr, offset, (int)_style);
			Marshal.WriteInt64(ptr, offset + 8, (long)_startingOffset);
			Marshal.WriteInt64(ptr, offset + 16, (long)_partitionLength);
			Marshal.WriteInt64(ptr, offset + 24, (int)_partitionNumber);
			Marshal.WriteByte(ptr, offset + 28, _rewritePartition);

			if (_style == PartitionStyle.PartitionStyleMBR)
			{
				// The MBR fields fill bytes 32 to 39 of the record.
				Marshal.WriteByte(ptr, offset + 32, _mbrPartitionType);
				Marshal.WriteByte(ptr, offset + 33, _mbrBootIndicator);
				Marshal.WriteByte(ptr, offset + 34, _mbrRecognizedPartition);
				Marshal.WriteInt32(ptr, offset + 36, (int)_mbrHiddenSectors);

			}
			else if (_style == PartitionStyle.PartitionStyleGPT)
			{
				// Guid.ToByteArray always yields 16 bytes, so the type fills bytes 32 to 47 and
				// the id fills bytes 48 to 63.
				byte[] bytes = _gprPartitionType.ToByteArray();
				int i = 0;
				for (; i < bytes.Length; i++)
				{
					Marshal.WriteByte(ptr, offset + 32 + i, bytes[i]);
				}

				bytes = _gptPartitionId.ToByteArray();
				i = 0;
				for (; i < bytes.Length; i++)
				{
					Marshal.WriteByte(ptr, offset + 48 + i, bytes[i]);
				}

				// The attributes take bytes 64 to 71, just before the name area.
				Marshal.WriteInt64(ptr, offset + 64, (long)_gptAttributes);

				// the partition name is stored inline as up to 36 wide characters
				string gptName = _gptName ?? string.Empty;
				// Longer names are cut at 36 characters and shorter ones are padded with zero
				// characters; for example "Data" gives 4 characters followed by 32 zeros.
				for (i = 0; i < 36; i++)
				{
					Marshal.WriteInt16(ptr, offset + 72 + i * 2, (short)(i < gptName.Length ? gptName[i] : '\0'));
				}
			}
			else
			{
				// Any other style keeps the style field as written and clears the union area with
				// zeros.
				for (int i = 32; i < PartitionInformationEx.StructureSize; i++)
				{
					Marshal.WriteByte(ptr, offset + i, 0);
				}
			}
		}
	}
}
