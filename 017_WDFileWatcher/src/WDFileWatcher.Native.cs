using System;
using System.Runtime.InteropServices;

namespace WDFileWatcher {

	/// <summary>
	/// Raised for each change record read from the journal; setting stop ends the read.
	/// </summary>
	public delegate void ChangeNotificationHandler(ulong journalID, long usn,
		[MarshalAs(UnmanagedType.LPWStr)] string path,
		[MarshalAs(UnmanagedType.LPWStr)] string file, UsnReasons reason,
		System.IO.FileAttributes attributes, out bool stop);

	/// <summary>
	/// Raised when a read of the journal ends, with the USN to resume from and the Win32 result.
	/// </summary>
	public delegate void ChangeNotificationCompletedHandler(ulong journalID, long usn, uint result);

	/// <summary>
	/// The reasons of a change journal record (the USN_REASON_* flags).
	/// </summary>
	[Flags]
	public enum UsnReasons : uint {

		USN_REASON_DATA_OVERWRITE = 0x00000001,
		USN_REASON_DATA_EXTEND = 0x00000002,
		USN_REASON_DATA_TRUNCATION = 0x00000004,
		USN_REASON_NAMED_DATA_OVERWRITE = 0x00000010,
		USN_REASON_NAMED_DATA_EXTEND = 0x00000020,
		USN_REASON_NAMED_DATA_TRUNCATION = 0x00000040,
		USN_REASON_FILE_CREATE = 0x00000100,
		USN_REASON_FILE_DELETE = 0x00000200,
		USN_REASON_EA_CHANGE = 0x00000400,
		USN_REASON_SECURITY_CHANGE = 0x00000800,
		USN_REASON_RENAME_OLD_NAME = 0x00001000,
		USN_REASON_RENAME_NEW_NAME = 0x00002000,
		USN_REASON_INDEXABLE_CHANGE = 0x00004000,
		USN_REASON_BASIC_INFO_CHANGE = 0x00008000,
		USN_REASON_HARD_LINK_CHANGE = 0x00010000,
		USN_REASON_COMPRESSION_CHANGE = 0x00020000,
		USN_REASON_ENCRYPTION_CHANGE = 0x00040000,
		USN_REASON_OBJECT_ID_CHANGE = 0x00080000,
		USN_REASON_REPARSE_POINT_CHANGE = 0x00100000,
		USN_REASON_STREAM_CHANGE = 0x00200000,
		USN_REASON_CLOSE = 0x80000000
	}

	/// <summary>
	/// What the native journal reader keeps for one volume: the volume's name and the two
	/// callbacks it raises.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ChangeJournalNative {

		public IntPtr Volume;
		public IntPtr ChangeNotification;
		public IntPtr ChangeNotificationCompleted;
	}

	public partial class ChangeJournal {

		/// <summary>
		/// A reader of the change journal of the volume (e.g. "C:\"). The callbacks are pinned for
		/// the journal's life, since the native reader calls them.
		/// </summary>
		public unsafe ChangeJournal(string volume) {

			ChangeNotificationHandler notification = new ChangeNotificationHandler(ChangeNotification);
			ChangeNotificationCompletedHandler completed = new ChangeNotificationCompletedHandler(ChangeNotificationCompleted);

			_hPin = GCHandle.Alloc(notification);
			_hPinCompleted = GCHandle.Alloc(completed);

			_pcjn = (ChangeJournalNative*) Marshal.AllocHGlobal(sizeof(ChangeJournalNative));
			_pcjn->Volume = Marshal.StringToHGlobalUni(volume);
			_pcjn->ChangeNotification = Marshal.GetFunctionPointerForDelegate(notification);
			_pcjn->ChangeNotificationCompleted = Marshal.GetFunctionPointerForDelegate(completed);
		}

		~ChangeJournal() {

			Dispose(false);
		}

		/// <summary>
		/// Frees the native reader's state and unpins the callbacks, once.
		/// </summary>
		private unsafe void Release() {

			if (!_disposed) {

				_disposed = true;

				if (null != _pcjn) {

					Marshal.FreeHGlobal(_pcjn->Volume);
					Marshal.FreeHGlobal((IntPtr) _pcjn);
					_pcjn = null;
				}
				if (null != _hPin) { ((GCHandle) _hPin).Free(); _hPin = null; }
				if (null != _hPinCompleted) { ((GCHandle) _hPinCompleted).Free(); _hPinCompleted = null; }
			}
		}
	}

	internal partial class ChangeJournalDB {

		/// <summary>
		/// Closes the database; later calls to Close do nothing.
		/// </summary>
		private void Release() {

			Close();
			_disposed = true;
		}
	}
}
