using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using QuateLix;

namespace QuateLix.Utilities.IO
{
	public class IOWrapper
	{
		private delegate bool FormatCallBackDelegate(
			CallbackCommand callBackCommand,
			int subActionCommand,
			IntPtr action);

		enum CallbackCommand
		{
			PROGRESS = 0,
			DONEWITHSTRUCTURE = 0x1,
			UNKNOWN2 = 0x2,
			UNKNOWN3 = 0x3,
			UNKNOWN4 = 0x4,
			UNKNOWN5 = 0x5,
			INSUFFICIENTRIGHTS = 0x6,
			UNKNOWN7 = 0x7,
			UNKNOWN8 = 0x8,
			UNKNOWN9 = 0x9,
			UNKNOWNA = 0xA,
			DONE = 0xB,
			UNKNOWNC = 0xC,
			UNKNOWND = 0xD,
			OUTPUT = 0xE,
			STRUCTUREPROGRESS = 0xF
		};

		const int FMIFS_HARDDISK = 0xC;
		const int FMIFS_FLOPPY = 8;
		const int ERROR_NO_MORE_FILES = 18;
		static bool _formatFail = false;

		[DllImport("fmifs.dll",
			 CharSet = CharSet.Unicode,
			 CallingConvention = CallingConvention.StdCall,
			 SetLastError = true)]
		private static extern void FormatEx(
			string sDriveRoot,
			uint dwMediaFlag,
			string sFormat,
			string sLabel,
			bool bQuickFormat,
			uint dwClusterSize,
			FormatCallBackDelegate callBackDelegate);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern SafeFileHandle CreateFile(
			string lpFileName,
			uint dwDesiredAccess,
			uint dwShareMode,
			IntPtr lpSecurityAttributes,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			IntPtr hTemplateFile
			);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern int CloseHandle(SafeHandle hObject);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeviceIoControl(
			SafeHandle hDevice,
			uint dwIoControlCode,
			IntPtr lpInBuffer,
			uint nInBufferSize,
			IntPtr lpOutBuffer,
			uint nOutBufferSize,
			ref  uint lpBytesReturned,
			IntPtr lpOverlapped);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern SafeFileHandle FindFirstVolume
			(
			System.Text.StringBuilder lpszVolumeName,
			int cchBufferLength
			);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool FindVolumeClose
			(
			SafeFileHandle hFindVolume
			);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool GetVolumePathNamesForVolumeName
			(
				[In, MarshalAs(UnmanagedType.LPTStr)] string lpszVolumeName,
				[Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszVolumePathNames,
				[In, MarshalAs(UnmanagedType.U4)] int cchBufferLength,
				[In, Out, MarshalAs(UnmanagedType.U4)] ref int lpcchReturnLength
			);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool FindNextVolume
			(
				[In, Out]SafeFileHandle hFindVolume,
				[Out] StringBuilder lpszVolumeName,
				[In] int cchBufferLength
			);

		public static int FormatDriveEx(char driveLetter, string volumeName)
		{
			int rc = -1; //failed

			// The system drive is refused outright, in either case, before any handle is opened.
			if (driveLetter.Equals('C') || driveLetter.Equals('c'))
			{
				// cannot format C drive
				return rc;
			}

			try
			{
				// FindDriveLetter returns '\0' when no volume sits on the disk, so the letter-less
				// case ends here with rc still -1.
				if (driveLetter != 0)
				{
					Console.WriteLine("Formatting drive: {0}", string.Format("{0}:\\", driveLetter));

					if (string.IsNullOrEmpty(volumeName))
					{
						volumeName = "New Volume";
					}

					// The flag is static and shared with FormatCallBack, so it is reset before
					// every format; two formats running at the same time would share it.
					_formatFail = false;

					FormatEx(
						string.Format("{0}:\\", driveLetter),
						FMIFS_HARDDISK, //media type
						"NTFS", //format
						volumeName, //volume name - label
						true, //quick format
						0,
						new FormatCallBackDelegate(FormatCallBack));

					// FormatEx returns nothing itself; success can only be read from what the
					// callback recorded.
					rc = (_formatFail == true) ? -1 : 0;
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.FormatDriveEx - " + ex.ToString());
			}

			return rc;
		}

		public static int FormatDriveEx(int physicalDriveNumber, string volumeName)
		{
			int rc = -1; //failed
			
			// A '\0' result, meaning no letter found, falls through to the guard in the char
			// overload and returns -1.
			char driveLetter = FindDriveLetter(physicalDriveNumber);
			rc = FormatDriveEx(driveLetter, volumeName);

			return rc;
		}

		public static long GetDriveSize(char driveLetter)
		{
			DriveInfo di = new DriveInfo(driveLetter.ToString());

			long size = Convert.ToInt64(di.TotalSize);

			return size;
		}

		public static long GetDriveSize(int physicalDriveNumber)
		{
			SafeFileHandle hDrive = null;
			long size = 0;

			try
			{
				hDrive = OpenVolume(physicalDriveNumber);

				if (hDrive.IsInvalid == false)
				{
					size = GetDriveSize(hDrive);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.GetDriveSize - " + ex.ToString());
			}

			if (hDrive != null)
			{
				CloseHandle(hDrive);
			}

			return size;
		}

		public static long GetDriveSize(SafeFileHandle hDevice)
		{
			IntPtr pBuffer = IntPtr.Zero;
			long size = 0;

			try
			{
				if (hDevice.IsInvalid == false)
				{
					GetLengthInformation di = new GetLengthInformation();
					uint cbBytesReturned = 0;

					pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(di));

					bool bResult = DeviceIoControl(
						hDevice,
						FSConstants.IOCTL_DISK_GET_LENGTH_INFO,
						IntPtr.Zero,
						0,
						pBuffer,
						(uint)Marshal.SizeOf(di),
						ref cbBytesReturned,
						IntPtr.Zero);

					if (bResult == true)
					{
						di = (GetLengthInformation)Marshal.PtrToStructure(pBuffer, typeof(GetLengthInformation));
						size = di.Length;
					}
				}
			}
			finally
			{
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
			}

			return size;
		}

		public static uint FindPhysicalDriveNumber(char driveLetter)
		{
			SafeFileHandle hVolume = null;
			uint physicalDriveNumber = uint.MaxValue; //failed

			try
			{
				hVolume = OpenVolume(driveLetter);

				if (hVolume.IsInvalid == false)
				{
					physicalDriveNumber = FindPhysicalDriveNumber(hVolume);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.FindPhysicalDriveNumber - " + ex.ToString());
			}

			if (hVolume != null)
			{
				CloseHandle(hVolume);
			}

			return physicalDriveNumber;
		}

		public static uint FindPhysicalDriveNumber(SafeFileHandle hDevice)
		{
			IntPtr pBuffer = IntPtr.Zero;
			uint physicalDriveNumber = uint.MaxValue; //failed

			try
			{
				if (hDevice.IsInvalid == false)
				{
					StorageDeviceNumber di = new StorageDeviceNumber();
					uint cbBytesReturned = 0;

					pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(di));

					bool bResult = DeviceIoControl(
						hDevice,
						FSConstants.IOCTL_STORAGE_GET_DEVICE_NUMBER,
						IntPtr.Zero,
						0,
						pBuffer,
						(uint)Marshal.SizeOf(di),
						ref cbBytesReturned,
						IntPtr.Zero);

					// Success is judged by the byte count returned rather than by bResult;
					// uint.MaxValue stays as the failure value.
					if (cbBytesReturned > 0)
					{
						di = (StorageDeviceNumber)Marshal.PtrToStructure(pBuffer, typeof(StorageDeviceNumber));
						physicalDriveNumber = di.DeviceNumber;
					}
				}
			}
			finally
			{
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
			}

			return physicalDriveNumber;
		}

		public static char FindDriveLetter(int physicalDriveNumber)
		{
			System.Text.StringBuilder volBuffer = new System.Text.StringBuilder(256);
			SafeFileHandle handle;
			char driveLetter = '\0';

			handle = FindFirstVolume(volBuffer, volBuffer.Capacity);
			if (handle.IsInvalid == false)
			{
				string volumeName;
				int lengthNeeded = 0;
				bool haveVolume = false;

				do
				{
					volumeName = volBuffer.ToString();
					// A fresh buffer receives the mount paths because volBuffer still held the
					// volume name that was just read.
					volBuffer = new StringBuilder(256);
					haveVolume = GetVolumePathNamesForVolumeName(volumeName, volBuffer, volBuffer.Capacity, ref lengthNeeded);

					if (haveVolume == false)
					{
						break;
					}

					// volumes without a mount point have no drive letter
					if (volBuffer.Length > 0)
					{
						// The first character of the first mount path is taken as the drive
						// letter.
						char tempLetter = char.Parse(volBuffer.ToString(0, 1));
						DriveInfo di = new DriveInfo(tempLetter.ToString());

						// Only fixed and removable drives are queried, so optical and network
						// volumes are never opened.
						if (di.DriveType == DriveType.Fixed || di.DriveType == DriveType.Removable)
						{
							Console.WriteLine("Pathname: {0}", tempLetter);
							// lengthNeeded is reused here to hold the disk number; uint.MaxValue
							// casts to -1, which never matches a valid disk number.
							lengthNeeded = (int)FindPhysicalDriveNumber(tempLetter);

							if (lengthNeeded == physicalDriveNumber)
							{
								driveLetter = tempLetter;
								break;
							}
						}
					}

					volBuffer = new StringBuilder(256);
					haveVolume = FindNextVolume(handle, volBuffer, volBuffer.Capacity);

				} while (haveVolume == true);

				FindVolumeClose(handle);
			}

			return driveLetter;
		}

		public static int InitializeDrive(char driveLetter)
		{
			int rc = -1;

			uint physicalDriveNumber = FindPhysicalDriveNumber(driveLetter);
			// A lookup failure (uint.MaxValue) becomes -1 here, so opening "PhysicalDrive-1" fails
			// and the error is logged.
			rc = InitializeDrive((int)physicalDriveNumber);

			return rc;
		}

		public static int InitializeDrive(int physicalDriveNumber)
		{
			SafeFileHandle hDrive = null;
			int rc = -1;

			try
			{
				hDrive = OpenVolume(physicalDriveNumber);

				if (hDrive.IsInvalid == false)
				{
					rc = InitializeDrive(hDrive);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.InitializeDrive - " + ex.ToString());
			}

			if (hDrive != null)
			{
				CloseHandle(hDrive);
			}

			return rc;
		}

		public static int InitializeDrive(SafeFileHandle hDevice)
		{
			IntPtr pBuffer = IntPtr.Zero;
			long hddSize;
			int rc = -1;

			try
			{
				if (hDevice.IsInvalid == false)
				{
					CreateDisk di;
					uint cbBytesReturned = 0;

					hddSize = GetDriveSize(hDevice);

					// A zero size means the length query failed; the exception leaves through the
					// finally block and is logged by the caller.
					if (hddSize == 0)
					{
						throw new InvalidOperationException();
					}

					// use GPT partitioning if size is bigger than TB ( > 2TB)
					// For max 2TiB or less, MBR partition table is allowed
					// For larger than 2TiB drives, only GPT is allowed (i.e. to support 3TB drives)
					if (hddSize < 2199023255552L)
					{
						di = new CreateDisk(PartitionStyle.PartitionStyleMBR);
						di.MbrSignature = 0;
					}
					else
					{
						di = new CreateDisk(PartitionStyle.PartitionStyleGPT);
						di.GptMaxPartitionCount = 128;
					}

					pBuffer = di.GetIntPtr();

					DeviceIoControl(
						hDevice,
						FSConstants.IOCTL_DISK_CREATE_DISK,
						pBuffer,
						24,
						IntPtr.Zero,
						0,
						ref cbBytesReturned,
						IntPtr.Zero);

					// rc becomes 0 whether or not DeviceIoControl succeeded, so 0 here only means
					// the request was sent.
					rc = 0;
				}
			}
			finally
			{
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
			}

			return rc;
		}

		public static SafeFileHandle LockAndDismountVolume(char driveLetter)
		{
			SafeFileHandle hVolume = null;
			bool bResult = false;
			
			hVolume = OpenVolumeNoReadWrite(driveLetter);

			if (hVolume.IsInvalid == false)
			{
				uint cbBytesReturned = 0;

				// Lock volume prior to disk repartition
				bResult = DeviceIoControl(
					hVolume,
					FSConstants.FSCTL_LOCK_VOLUME,
					IntPtr.Zero,
					0,
					IntPtr.Zero,
					0,
					ref cbBytesReturned,
					IntPtr.Zero);

				if (bResult == true)
				{
					// Dismount volume prior to disk repartition
					cbBytesReturned = 0;
					bResult = DeviceIoControl(
						hVolume,
						FSConstants.FSCTL_DISMOUNT_VOLUME,
						IntPtr.Zero,
						0,
						IntPtr.Zero,
						0,
						ref cbBytesReturned,
						IntPtr.Zero);

					if (bResult == true)
					{
						// The volume ends up unlocked yet dismounted, and the returned handle
						// stays open for the caller to close.
						cbBytesReturned = 0;
						// Unlock volume after we're done
						bResult = DeviceIoControl(
							hVolume,
							FSConstants.FSCTL_UNLOCK_VOLUME,
							IntPtr.Zero,
							0,
							IntPtr.Zero,
							0,
							ref cbBytesReturned,
							IntPtr.Zero);
					}
				}
			}

			// When any step fails, the handle is closed and null is returned, so callers must
			// check for null as well as IsInvalid.
			if (!bResult)
			{
				int errorcode = Marshal.GetLastWin32Error();
				CloseHandle(hVolume);
				hVolume = null;
			}

			return hVolume;
		}

		public static int PartitionDrive(char driveLetter)
		{
			int rc = -1;

			uint physicalDriveNumber = FindPhysicalDriveNumber(driveLetter);
			rc = PartitionDrive((int)physicalDriveNumber);

			return rc;
		}

		public static int PartitionDrive(int physicalDriveNumber)
		{
			SafeFileHandle hDrive = null;
			int rc = -1;

			try
			{
				hDrive = OpenVolume(physicalDriveNumber);

				if (hDrive.IsInvalid == false)
				{
					rc = PartitionDrive(hDrive);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.PartitionDrive - " + ex.ToString());
			}

			if (hDrive != null)
			{
				CloseHandle(hDrive);
			}

			return rc;
		}

		public static int PartitionDrive(SafeFileHandle hDevice)
		{
			IntPtr pBuffer = IntPtr.Zero;
			long hddSize;
			int rc = -1;
			
			try
			{
				if (hDevice.IsInvalid == false)
				{
					uint cbBytesReturned = 0;
					bool bResult = false;

					hddSize = GetDriveSize(hDevice);

					if (hddSize > 0)
					{
						DriveLayoutInformationEx driveLayout;

						if (hddSize < 2199023255552L)
						{
							driveLayout = new DriveLayoutInformationEx(PartitionStyle.PartitionStyleMBR, 4);
							driveLayout.MbrSignature = 0;
							driveLayout[0].Style = PartitionStyle.PartitionStyleMBR;
							driveLayout[0].StartingOffset = 32256;
							// Starts after the first 63 sectors of 512 bytes (63 × 512 = 32256),
							// so the length is the remaining capacity; a 1,000,000,000-byte disk
							// gets 999,967,744.
							driveLayout[0].PartitionLength = (ulong)hddSize - driveLayout[0].StartingOffset;
							driveLayout[0].RewritePartition = 1;
							// Must agree with StartingOffset: 63 hidden sectors × 512 bytes =
							// 32256.
							driveLayout[0].MbrHiddenSectors = 63;
							driveLayout[0].MbrPartitionType = 7;
							driveLayout[0].MbrBootIndicator = 0;
							driveLayout[0].MbrRecognizedPartition = 0;
						}
						else
						{
							driveLayout = new DriveLayoutInformationEx(PartitionStyle.PartitionStyleGPT, 2);
							driveLayout.GptStartingUsableOffset = 17408;
							driveLayout.GptMaxPartitionCount = 128;

							// First partition - MICROSOFT RESERVED
							driveLayout[0].PartitionNumber = 1;
							driveLayout[0].Style = PartitionStyle.PartitionStyleGPT;
							driveLayout[0].StartingOffset = driveLayout.GptStartingUsableOffset;
							driveLayout[0].PartitionLength = 134217728;
							driveLayout[0].RewritePartition = 1;
							Guid guidPartitionType = new Guid(0xE3C9E316, 0x0B5C, 0x4DB8, 0x81, 0x7D, 0xF9, 0x2D, 0xF0, 0x02, 0x15, 0xAE);
							driveLayout[0].GprPartitionType = guidPartitionType; //MICROSOFT RESERVED
							driveLayout[0].GptName = "Microsoft reserved partition";

							// Second partition - MAIN DATA
							driveLayout[1].PartitionNumber = 2;
							driveLayout[1].Style = PartitionStyle.PartitionStyleGPT;
							// The data partition follows the reserved partition directly: 17408 +
							// 134217728 = 134235136.
							driveLayout[1].StartingOffset = driveLayout[0].StartingOffset + driveLayout[0].PartitionLength;

							// The 17408 and 134217728 match the first partition's start and length
							// above; the 16896 bytes at the end are left outside the data
							// partition (17408 − 512).
							driveLayout[1].PartitionLength = (ulong)hddSize - 17408 - 134217728 - 16896; 
							driveLayout[1].RewritePartition = 1;
							guidPartitionType = new Guid(0xEBD0A0A2, 0xB9E5, 0x4433, 0x87, 0xC0, 0x68, 0xB6, 0xB7, 0x26, 0x99, 0xC7);
							driveLayout[1].GprPartitionType = guidPartitionType; // BASIC DATA Microsoft Windows
							driveLayout[1].GptName = "Basic data partition";
						}

						pBuffer = driveLayout.GetIntPtr();

						bResult = DeviceIoControl(
							hDevice,
							FSConstants.IOCTL_DISK_SET_DRIVE_LAYOUT_EX,
							pBuffer,
							driveLayout.Size,
							IntPtr.Zero,
							0,
							ref cbBytesReturned,
							IntPtr.Zero);
						// The pause gives the disk time to take in the new layout before
						// RefreshPartition reads it back.
						System.Threading.Thread.Sleep(1000);

						if (bResult)
						{
							RefreshPartition(hDevice);
							rc = 0;
						}
					}

				}
			}
			finally
			{
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
			}

			return rc;
		}

		private static int RefreshPartition(SafeFileHandle hDevice)
		{
			IntPtr hLayout;
			int rc = -1;
			//
			// Because SET_DRIVE_LAYOUT doesn't seem to want to work, 
			// we'll instead get the layout, since it exists and is valid, and resend it.
			//
			hLayout = Marshal.AllocHGlobal(1024);
			try
			{
				uint cbBytesReturned = 0;

				// The layout is read back into a 1024-byte buffer that nothing afterwards uses;
				// the read is only there to come before the property update.
				DeviceIoControl(
					hDevice,
					FSConstants.IOCTL_DISK_GET_DRIVE_LAYOUT,
					IntPtr.Zero,
					0,
					hLayout,
					1024,
					ref cbBytesReturned,
					IntPtr.Zero);

				DeviceIoControl(
					hDevice,
					FSConstants.IOCTL_DISK_UPDATE_PROPERTIES,
					IntPtr.Zero,
					0,
					IntPtr.Zero,
					0,
					ref cbBytesReturned,
					IntPtr.Zero);

				rc = 0;
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.RefreshPartition - " + ex.ToString());
			}

			if (hLayout != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(hLayout);
			}

			return rc;
		}

		private static SafeFileHandle OpenVolumeNoReadWrite(char driveLetter)
		{
			SafeFileHandle hVolume;

			// USB.NET driver does not require to open drive with read/write rights
			// When application is opening a device for read and write acceess
			// USB.NET obtains an excusive lock on that device stack.
			// This prevents all other USB.NET API calls to claim interfaces on
			// that device stack. Hence, all instances of class USBChannelPipe
			// that had claimed an interface must release USB channel before 
			// API call could succeeds.
			//
			// FORMAT tool\  FMIFS API DiskPart command would also fail if drive
			// is opened with read\write permissions
			hVolume = CreateFile(
		        string.Format("\\\\.\\{0}:", driveLetter),
				FSConstants.GENERIC_READ,
				FSConstants.FILE_SHARE_READ | FSConstants.FILE_SHARE_WRITE,
				IntPtr.Zero,
				FSConstants.OPEN_EXISTING,
				0,
				IntPtr.Zero);

			// Any failure to open surfaces as an exception whose message is the Win32 error
			// number.
			if ((hVolume == null) || (hVolume.IsInvalid == true))
			{
				throw new Exception(Marshal.GetLastWin32Error().ToString());
			}

			return hVolume;
		}

		private static SafeFileHandle OpenVolume(char driveLetter)
		{
			SafeFileHandle hVolume;

			hVolume = CreateFile(
				string.Format("\\\\.\\{0}:", driveLetter),
				FSConstants.GENERIC_READ | FSConstants.GENERIC_WRITE,
				FSConstants.FILE_SHARE_WRITE,
				IntPtr.Zero,
				FSConstants.OPEN_EXISTING,
				0,
				IntPtr.Zero);

			if (hVolume.IsInvalid == true)
			{
				throw new Exception(Marshal.GetLastWin32Error().ToString());
			}

			return hVolume;
		}

		private static SafeFileHandle OpenVolume(int physicalDriveNumber)
		{
			SafeFileHandle hVolume;

			// This opens the whole disk, not a volume, and read/write access is needed for the
			// layout IOCTLs.
			hVolume = CreateFile(
				string.Format("\\\\.\\PhysicalDrive{0}", physicalDriveNumber),
				FSConstants.GENERIC_READ | FSConstants.GENERIC_WRITE,
				FSConstants.FILE_SHARE_WRITE,
				IntPtr.Zero,
				FSConstants.OPEN_EXISTING,
				0,
				IntPtr.Zero);

			if (hVolume.IsInvalid == true)
			{
				throw new Exception(Marshal.GetLastWin32Error().ToString());
			}

			return hVolume;
		}

		private static bool FormatCallBack(
			CallbackCommand command,
			int subActionCommand,
			IntPtr action)
		{
			int iPercent;
			bool rc1;
			bool returnValue = true;

			// The message pump runs during each callback so the form keeps redrawing while
			// FormatEx blocks this thread.
			System.Windows.Forms.Application.DoEvents();

			// close the retry popup message box
			WinApi.FindAndCloseWindow("#32770", "Microsoft Windows");

			switch (command)
			{
				case CallbackCommand.PROGRESS:
					// For PROGRESS the action pointer holds the percentage as a 32-bit integer.
					iPercent = Marshal.ReadInt32(action);
					Console.WriteLine("Percent complete: {0}%", iPercent);
					break;

				case CallbackCommand.STRUCTUREPROGRESS:
					Console.WriteLine("Callback command: {0}, Subaction: {1}", command.ToString(), subActionCommand);
					break;

				case CallbackCommand.INSUFFICIENTRIGHTS:
					_formatFail = true;
					// Returning false asks FormatEx to stop.
					returnValue = false;
					ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.FormatCallBack - Format drive: Insufficient rights to perform operation");
					break;

				case CallbackCommand.DONE:
					// For DONE the action pointer holds a one-byte success flag.
					rc1 = Convert.ToBoolean(Marshal.ReadByte(action));

					if (!rc1)
					{
						Console.WriteLine("Format failed!");
						_formatFail = true;
						ApplicationLog.Instance.LogEvent("Utilities.IO.IOWrapper.FormatCallBack - Format drive: Format failed");
					}

					Console.WriteLine("Done command received: {0:X2}", rc1);
					Console.WriteLine("Last error: {0}", Marshal.GetLastWin32Error());
					break;
			}

			return returnValue;
		}
	}
}
