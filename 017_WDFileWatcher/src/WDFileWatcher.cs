/*
 * Wraps a native change journal reader and keeps a per-volume SQLite table of entries so that
 * paths can be rebuilt from parent links. ChangeJournal passes its native pointer to
 * NativeMethods, and ChangeNotification and ChangeNotificationCompleted fan each record out to
 * every subscribed handler; the static IsReason helpers test single flags of the reason mask.
 * ChangeJournalDB stores USNInfo rows keyed by frn with their pfrn and name, and GetPath follows
 * those links to build a backslash-joined path. Each database instance runs all its work under one
 * private lock and builds its prepared commands on first use, so Open has to run before Add,
 * Change, Delete or GetPath, or those calls log an error and return false or an empty string.
 * ChangeJournalDirectoryDBManager is a process-wide singleton that registers a SQLite collation
 * and closes databases by name or all together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using MIVIRIO;
using ValbeTro;

namespace WDFileWatcher { 
	public partial class ChangeJournal : IDisposable {
		
		/*Elements*/
			protected bool _disposed;
			/// <summary>
			/// Native journal state that InitializeForPlayback and NotifyChanges pass unchanged to
			/// NativeMethods.
			/// </summary>
			protected unsafe ChangeJournalNative* _pcjn;
			protected ValueType _hPin;
			protected ValueType _hPinCompleted;
			/// <summary>
			/// Handler chains behind the two public events; they are null while nobody is
			/// subscribed, and both dispatch methods check for that.
			/// </summary>
			protected ChangeNotificationHandler _event;
			protected ChangeNotificationCompletedHandler _eventCompleted;
		/*Elements*/
		
		protected void ChangeNotification(ulong journalID, long startUSN, 
			[MarshalAs(UnmanagedType.LPWStr)] string path, 
			[MarshalAs(UnmanagedType.LPWStr)] string file, UsnReasons reason, 
			System.IO.FileAttributes attributes, out bool Stop) {

			// Stop is assigned before anything else so that the out parameter is set even when no
			// handler is subscribed.
			Stop = false;
			if (null != _event) {

				// One argument array is shared by all handlers. DynamicInvoke copies by-ref
				// results back into it, so slot 6 carries each handler's stop flag. It is never
				// reset, so once any handler sets it, it stays true for the rest of the loop.
				object[] args = { journalID, startUSN, path, file, reason, attributes, false };
				// Invoking the handlers one by one lets an exception from one handler be caught
				// and dropped while the remaining handlers still run; a plain multicast call would
				// stop at the first throw.
				foreach (Delegate del in _event.GetInvocationList()) {

					try {

						del.DynamicInvoke(args);
						// The flags are ORed together: with three handlers returning false, true
						// and false, Stop ends up true.
						Stop |= (bool)args[6];
					} catch (Exception Ex) {
						
					}
				}
			}
		}
		/// <summary>
		/// Gives each completion handler the journal id, start USN and native return code. It uses
		/// the same one-by-one invocation as ChangeNotification, so a throwing handler does not
		/// block the others.
		/// </summary>
		protected void ChangeNotificationCompleted(ulong journalID, long startUSN, uint dwRet) {

			if (null != _eventCompleted) {

				foreach (Delegate del in _eventCompleted.GetInvocationList()) {
					
					try {
						
						del.DynamicInvoke(journalID, startUSN, dwRet);
					} catch (Exception Ex) {

					}
				}
			}
		}

		private void Destroy() {

			Release();
		}

		/// <summary>
		/// U1 marshals the bool as a single byte for native callers. The same attribute appears on
		/// every bool-returning member below.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool InitializeForPlayback(ulong journalID, long usn) { 
		    
			// Hands _pcjn, the journal id and the starting USN to the native side and returns its
			// result unchanged.
			return NativeMethods.InitializeForPlayback(_pcjn, journalID, usn); 
		}
		/// <summary>
		/// Returns the native call's code as is; no mapping or checking happens here.
		/// </summary>
		public unsafe UInt32 NotifyChanges () { return NativeMethods.NotifyChanges(_pcjn); }
		
		public event ChangeNotificationHandler OnChangeNotification {

			add {

				// Delegate.Combine appends to the chain, so subscribing the same handler twice
				// makes it run twice per record.
				_event = (ChangeNotificationHandler) Delegate.Combine(_event, value);
			}
			remove {
				
				// Delegate.Remove drops the last matching subscription. Removing a handler that
				// was never added leaves the chain unchanged, and removing the last one sets the
				// field back to null.
				_event = (ChangeNotificationHandler) Delegate.Remove(_event, value);
			}
		}
		public event ChangeNotificationCompletedHandler OnChangeNotificationCompleted {
			
			add {
				
				_eventCompleted = (ChangeNotificationCompletedHandler) Delegate.Combine(_eventCompleted, value);
			}
			remove {
				
				_eventCompleted = (ChangeNotificationCompletedHandler) Delegate.Remove(_eventCompleted, value);
			}
		}
		/// <summary>
		/// Reasons arrive as a bitmask with several flags possibly set. Each helper masks out one
		/// flag and compares, so for FILE_CREATE | CLOSE both IsReasonFileCreate and IsReasonClose
		/// return true.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonBasicInfoChange(UsnReasons reason) { return (UsnReasons.USN_REASON_BASIC_INFO_CHANGE == (reason & UsnReasons.USN_REASON_BASIC_INFO_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonClose(UsnReasons reason) { return (UsnReasons.USN_REASON_CLOSE == (reason & UsnReasons.USN_REASON_CLOSE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonCompressionChange(UsnReasons reason) { return (UsnReasons.USN_REASON_COMPRESSION_CHANGE == (reason & UsnReasons.USN_REASON_COMPRESSION_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonDataExtend(UsnReasons reason) { return (UsnReasons.USN_REASON_DATA_EXTEND == (reason & UsnReasons.USN_REASON_DATA_EXTEND)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonDataOverwrite(UsnReasons reason) { return (UsnReasons.USN_REASON_DATA_OVERWRITE == (reason & UsnReasons.USN_REASON_DATA_OVERWRITE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonDataTruncation(UsnReasons reason) { return (UsnReasons.USN_REASON_DATA_TRUNCATION == (reason & UsnReasons.USN_REASON_DATA_TRUNCATION)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonExtendedAttributesChange(UsnReasons reason) { return (UsnReasons.USN_REASON_EA_CHANGE == (reason & UsnReasons.USN_REASON_EA_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonEncryptionChange(UsnReasons reason) { return (UsnReasons.USN_REASON_ENCRYPTION_CHANGE == (reason & UsnReasons.USN_REASON_ENCRYPTION_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonFileCreate(UsnReasons reason) { return (UsnReasons.USN_REASON_FILE_CREATE == (reason & UsnReasons.USN_REASON_FILE_CREATE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonFileDelete(UsnReasons reason) { return (UsnReasons.USN_REASON_FILE_DELETE == (reason & UsnReasons.USN_REASON_FILE_DELETE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonHardLinkChange(UsnReasons reason) { return (UsnReasons.USN_REASON_HARD_LINK_CHANGE == (reason & UsnReasons.USN_REASON_HARD_LINK_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonIndexableChange(UsnReasons reason) { return (UsnReasons.USN_REASON_INDEXABLE_CHANGE == (reason & UsnReasons.USN_REASON_INDEXABLE_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonNamedDataExtend(UsnReasons reason) { return (UsnReasons.USN_REASON_NAMED_DATA_EXTEND == (reason & UsnReasons.USN_REASON_NAMED_DATA_EXTEND)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonNamedDataOverwrite(UsnReasons reason) { return (UsnReasons.USN_REASON_NAMED_DATA_OVERWRITE == (reason & UsnReasons.USN_REASON_NAMED_DATA_OVERWRITE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonNamedDataTruncation(UsnReasons reason) { return (UsnReasons.USN_REASON_NAMED_DATA_TRUNCATION == (reason & UsnReasons.USN_REASON_NAMED_DATA_TRUNCATION)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonObjectIdChange(UsnReasons reason) { return (UsnReasons.USN_REASON_OBJECT_ID_CHANGE == (reason & UsnReasons.USN_REASON_OBJECT_ID_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonRenameNewName(UsnReasons reason) { return (UsnReasons.USN_REASON_RENAME_NEW_NAME == (reason & UsnReasons.USN_REASON_RENAME_NEW_NAME)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonRenameOldName(UsnReasons reason) { return (UsnReasons.USN_REASON_RENAME_OLD_NAME == (reason & UsnReasons.USN_REASON_RENAME_OLD_NAME)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonReparsePointChange(UsnReasons reason) { return (UsnReasons.USN_REASON_REPARSE_POINT_CHANGE == (reason & UsnReasons.USN_REASON_REPARSE_POINT_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonSecurityChange(UsnReasons reason) { return (UsnReasons.USN_REASON_SECURITY_CHANGE == (reason & UsnReasons.USN_REASON_SECURITY_CHANGE)); }
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsReasonStreamChange(UsnReasons reason) { return (UsnReasons.USN_REASON_STREAM_CHANGE == (reason & UsnReasons.USN_REASON_STREAM_CHANGE)); }
		
		/// <summary>
		/// Both branches call Release, so explicit disposal and finalization run the same cleanup.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing) {

			if (bDisposing) {

				Release();
			} else {

				Release();
			}
		}
		
		public void Dispose() {

			Dispose(true);
			// Keeps the finalizer from running a second Release after an explicit Dispose.
			GC.SuppressFinalize(this);
		}
	}
	
	/// <summary>
	/// One queue row: frn is the row key, pfrn the key of its parent row, and name the entry name.
	/// GetPath chains these together.
	/// </summary>
	internal class USNInfo {
		
		public Int64 frn;
		public Int64 pfrn;
		public string name;
		
		/// <summary>
		/// name is left null here; Add and Change store an empty string in its place.
		/// </summary>
		public USNInfo() {
		
			frn = 0;
			pfrn = 0;
		}
	}
	
	internal partial class ChangeJournalDB : IDisposable {
	
		/*Elements*/
			protected bool _disposed;
			/// <summary>
			/// Created by the first Open and set back to null by Close, so a later Open builds a
			/// new connection and runs Create again.
			/// </summary>
			protected SQLiteConnection _connection;
			protected string _volume;
			
			/// <summary>
			/// Every public method locks this object. The monitor is reentrant, so Create can be
			/// called from Open while Open already holds it.
			/// </summary>
			protected object _syncRoot;
			
			/// <summary>
			/// The cached prepared commands and their parameters are built on first use. Close
			/// disposes the commands and clears them, so after a reopen they are rebuilt against
			/// the new connection.
			/// </summary>
			protected SQLiteCommand _addCommand;
			protected SQLiteParameter _addFRNParameter;
			protected SQLiteParameter _addPFRNParameter;
			protected SQLiteParameter _addNameParameter;

			protected SQLiteCommand _updateCommand;
			protected SQLiteParameter _updateFRNParameter;
			protected SQLiteParameter _updatePFRNParameter;
			protected SQLiteParameter _updateNameParameter;

			protected SQLiteCommand _deleteCommand;
			protected SQLiteParameter _deleteFRNParameter;
			
			protected SQLiteCommand _getPathCommand;
			protected SQLiteParameter _getPathFRNParameter;

			protected SQLiteCommand _getJournalDataCommand;
			
			protected SQLiteCommand _setJournalDataCommand;
			protected SQLiteParameter _setJournalDataJournalIdParameter;
			protected SQLiteParameter _setJournalDataNextUsnParameter;
		/*Elements*/
		
		protected void Create() {
			
			Monitor.Enter(_syncRoot);
			
			SQLiteCommand command = null;
			
			try {
				
				command = _connection.CreateCommand();
				
				// IF NOT EXISTS makes this safe to run on every new connection. The UNIQUE
				// constraint on FRN is what makes Add reject a second row with the same frn.
				command.CommandText = String.Format(@"
BEGIN TRANSACTION; 
CREATE TABLE IF NOT EXISTS [JournalData] (
[JID] [int64] DEFAULT -1, 
[USN] [int64] DEFAULT -1,
CONSTRAINT [IDX_JournalData] UNIQUE ([JID])
);
CREATE TABLE IF NOT EXISTS [USNQueue] (
[ID] INTEGER PRIMARY KEY AUTOINCREMENT,
[FRN] [int64] DEFAULT -1, 
[PFRN] [int64] DEFAULT -1, 
[Name] [nvarchar](255),
CONSTRAINT [IDX_Queue] UNIQUE ([FRN])
);
COMMIT TRANSACTION; 
				");
				command.ExecuteNonQuery();
			} finally { 
				
				Monitor.Exit(_syncRoot);
				
				if (null != command) { command.Dispose(); }
			}
		}

		public void Open() {
		
			Monitor.Enter(_syncRoot);
			
			try {
				
				if (null == _connection) {
					
					// The file name is apppath followed directly by the GetAlnum result and
					// ".cj.db3". No separator is added between the two, so the path comes out as
					// apppath + alnum + ".cj.db3".
					string dblocation = ManifestDB.GetAlnum(_volume);
					string apppath = VolumeInfo.PathAsDriveLetter(SpecialFolderPath.AppDataPath());
					string dbfilename = String.Format("{0}{1}.cj.db3", apppath, dblocation);
					
					// Writes are fully synced and the rollback journal is deleted after each
					// transaction; the timeout is 60 seconds.
					string parameters = String.Format(@"Default Timeout = 60; Synchronous = Full; Journal Mode = Delete; UseUTF16Encoding = True;");
					_connection = new SQLiteConnection(String.Format(@"Data Source = {0}; {1}", dbfilename, parameters));
					
					_connection.Open();
					Create();
				}
				
				// Create runs only when the connection object is first made. Later calls just
				// reopen it when it is neither open nor connecting.
				ConnectionState state = _connection.State;
				if (ConnectionState.Open != state && ConnectionState.Connecting != state) {
				
					_connection.Open();
				}
			} finally {
				
				Monitor.Exit(_syncRoot);
			}
		}
		public void Close() {
		
			// After disposal this does nothing.
			if (!_disposed) {

				Monitor.Enter(_syncRoot);
				
				try {
				
					if (null != _connection) {
						
						// Each cached command is disposed before the connection closes; the
						// parameter fields keep their old objects until the command is rebuilt.
						if (null != _addCommand) { _addCommand.Dispose(); }
						_addCommand = null;
						
						if (null != _updateCommand) { _updateCommand.Dispose(); }
						_updateCommand = null;
						
						if (null != _deleteCommand) { _deleteCommand.Dispose(); }
						_deleteCommand = null;
						
						if (null != _getPathCommand) { _getPathCommand.Dispose(); }
						_getPathCommand = null;
						
						if (null != _setJournalDataCommand) { _setJournalDataCommand.Dispose(); }
						_setJournalDataCommand = null;
						
						if (null != _getJournalDataCommand) { _getJournalDataCommand.Dispose(); }
						_getJournalDataCommand = null;
						
						_connection.Close();
						if (null != _connection) { _connection.Dispose(); }

						_connection = null;
					}
				} finally { 
					
					Monitor.Exit(_syncRoot);
				}
			}
		}

		/// <summary>
		/// Inserts one queue row and returns true on success. A constraint failure, such as a
		/// duplicate frn, returns false without logging; any other error is logged and also returns
		/// false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Add(SQLiteTransaction transaction, USNInfo item) {

			SQLiteException EEx = null;
			bool bAdded = false;
			string szName;
			
			Monitor.Enter(_syncRoot);
		
			try {

					
				if (null == _addCommand) { 
				
					_addCommand = _connection.CreateCommand(); 
					
					// The transaction passed on each call is bound again below, before the
					// cached command runs.
					if (null != transaction) { _addCommand.Transaction = transaction; }
					
					_addFRNParameter = _addCommand.CreateParameter( ); 
					_addFRNParameter.DbType = DbType.Int64;
					_addFRNParameter.Direction = ParameterDirection.Input;
					_addFRNParameter.ParameterName = "@FRN";
					_addFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_addPFRNParameter = _addCommand.CreateParameter( ); 
					_addPFRNParameter.DbType = DbType.Int64;
					_addPFRNParameter.Direction = ParameterDirection.Input;
					_addPFRNParameter.ParameterName = "@PFRN";
					_addPFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_addNameParameter = _addCommand.CreateParameter( ); 
					_addNameParameter.DbType = DbType.String;
					_addNameParameter.Direction = ParameterDirection.Input;
					_addNameParameter.ParameterName = "@Name";
					// 255 matches the nvarchar(255) width of the Name column.
					_addNameParameter.Size = 255;
					
					_addCommand.Parameters.Add(_addFRNParameter);
					_addCommand.Parameters.Add(_addPFRNParameter);
					_addCommand.Parameters.Add(_addNameParameter);
					
					_addCommand.CommandText = @"INSERT INTO [USNQueue] ([FRN], [PFRN], [Name]) VALUES (@FRN, @PFRN, @Name)";
					_addCommand.Prepare();
				}
				
				// Assigning the transaction on every call, null included, keeps a transaction from
				// an earlier call from staying on the cached command.
				_addCommand.Transaction = transaction;
				_addFRNParameter.Value = item.frn;
				_addPFRNParameter.Value = item.pfrn;
				// A null name is stored as an empty string, so GetPath's GetString never meets a
				// NULL.
				if (string.IsNullOrEmpty(item.name)) { szName = string.Empty; } else { szName = item.name; }
				_addNameParameter.Value = szName;
				
				_addCommand.ExecuteNonQuery();
				
				bAdded = true;
			} catch (SQLiteException Ex) { 
				
				EEx = Ex;
				if (SQLiteErrorCode.Constraint != EEx.ErrorCode) {
					
					EventLogger.Singleton.LogError("ChangeJournalDB::Add", EEx.ToString());
				}
			} catch (Exception Ex) {
				
				EventLogger.Singleton.LogError("ChangeJournalDB::Add", Ex.ToString());
			} finally { 
				
				Monitor.Exit(_syncRoot);
			}
			
			return bAdded;
		}
		/// <summary>
		/// With a null transaction the insert runs outside any explicit transaction.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Add(USNInfo item) { return Add(null, item); }

		/// <summary>
		/// Overwrites PFRN and Name of the row whose FRN matches. If no row matches, zero rows
		/// change and the method still returns true; only an exception returns false, after it is
		/// logged.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Change(USNInfo item) {
		
			Exception Ex = null;
			string actualName;
			bool bChanged = false;
			
			Monitor.Enter(_syncRoot);
			
			try {

				if (null == _updateCommand) { 
				
					_updateCommand = _connection.CreateCommand(); 
					
					_updateFRNParameter = _updateCommand.CreateParameter( ); 
					_updateFRNParameter.DbType = DbType.Int64;
					_updateFRNParameter.Direction = ParameterDirection.Input;
					_updateFRNParameter.ParameterName = "@FRN";
					_updateFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_updatePFRNParameter = _updateCommand.CreateParameter( ); 
					_updatePFRNParameter.DbType = DbType.Int64;
					_updatePFRNParameter.Direction = ParameterDirection.Input;
					_updatePFRNParameter.ParameterName = "@PFRN";
					_updatePFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_updateNameParameter = _updateCommand.CreateParameter( ); 
					_updateNameParameter.DbType = DbType.String;
					_updateNameParameter.Direction = ParameterDirection.Input;
					_updateNameParameter.ParameterName = "@Name";
					_updateNameParameter.Size = 255;
					
					_updateCommand.Parameters.Add(_updateFRNParameter);
					_updateCommand.Parameters.Add(_updatePFRNParameter);
					_updateCommand.Parameters.Add(_updateNameParameter);
					
					_updateCommand.CommandText = @"UPDATE [USNQueue] SET [PFRN] = @PFRN, [Name] = @Name WHERE [FRN] = @FRN";
					_updateCommand.Prepare();
				}
				
				_updateFRNParameter.Value = item.frn;
				_updatePFRNParameter.Value = item.pfrn;
				if (string.IsNullOrEmpty(item.name)) { actualName = string.Empty; } else { actualName = item.name; }
				_updateNameParameter.Value = actualName;
				
				_updateCommand.ExecuteNonQuery();
				
				bChanged = true;
			} catch (Exception ExT) { 
				
				Ex = ExT;
				EventLogger.Singleton.LogError("ChangeJournalDB::Change", Ex.ToString());
			} finally { 
				
				Monitor.Exit(_syncRoot);
			}
			
			return bChanged;
		}
		/// <summary>
		/// Index is compared with the FRN column, not the ID column. Deleting an frn that has no
		/// row returns true, and only an exception returns false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Delete(long Index) {
		
			bool bOK = false;
			
			Monitor.Enter(_syncRoot);
			
			try {

				if (null == _deleteCommand) { 
				
					_deleteCommand = _connection.CreateCommand(); 
					
					_deleteFRNParameter = _deleteCommand.CreateParameter( ); 
					_deleteFRNParameter.DbType = DbType.Int64;
					_deleteFRNParameter.Direction = ParameterDirection.Input;
					_deleteFRNParameter.ParameterName = "@FRN";
					_deleteFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_deleteCommand.Parameters.Add(_deleteFRNParameter);
					
					_deleteCommand.CommandText = @"DELETE FROM [USNQueue] WHERE [FRN] = @FRN";
					_deleteCommand.Prepare();
				}
				
				_deleteFRNParameter.Value = Index;
				
				_deleteCommand.ExecuteNonQuery();
				
				bOK = true;
			} catch (Exception Ex) { 
				
				EventLogger.Singleton.LogError("ChangeJournalDB::Delete", Ex.ToString());
			} finally {
				
				Monitor.Exit(_syncRoot);
			}
			
			return bOK;
		}
		
		/// <summary>
		/// Index is an frn. Each step replaces it with the parent frn read from the row, so the
		/// walk runs from the entry to the top.
		/// </summary>
		public string GetPath(long Index) {
			
			long lParent;
			SQLiteDataReader reader;
			StringBuilder apath = new StringBuilder();
			
			Monitor.Enter(_syncRoot);
			
			try {

				if (null == _getPathCommand) { 
				
					_getPathCommand = _connection.CreateCommand();
					
					_getPathFRNParameter = _getPathCommand.CreateParameter( ); 
					_getPathFRNParameter.DbType = DbType.Int64;
					_getPathFRNParameter.Direction = ParameterDirection.Input;
					_getPathFRNParameter.ParameterName = "@FRN";
					_getPathFRNParameter.Size = Marshal.SizeOf(typeof(Int64));
					
					_getPathCommand.Parameters.Add(_getPathFRNParameter);
					
					_getPathCommand.CommandText = @"SELECT [ID], [PFRN], [Name] FROM [USNQueue] WHERE [FRN] = @FRN";
					_getPathCommand.Prepare();
				}
				
				// Starting at 0 only makes the loop run at least once; after that the loop
				// condition sees the row ID or the -1 end marker.
				lParent = 0;
				// GetPath walks from the entry to the root, one row per step: each row's parent
				// number becomes the next lookup key, and the name is prepended. Example: entry 7
				// named "b" with parent 5, and 5 named "a" with a parent that has no row, gives
				// "a\b\". The loop ends when a lookup finds no row or fails; a cycle of parent
				// numbers in the table would never end it.
				while (-1 != lParent) {
					
					_getPathFRNParameter.Value = Index;
					
					reader = null;
					try {
						
						reader = _getPathCommand.ExecuteReader(CommandBehavior.SingleRow);
						if (reader.Read()) {
							
							// Column 0 is the row ID, not a parent number. It is kept only to
							// differ from -1 so the loop goes on; an exception inside the inner
							// try ends the walk.
							lParent = reader.GetInt64(0);
							Index = reader.GetInt64(1);
							// A separator goes in only when a name is already there, so the first
							// name fetched (the leaf) gets no leading backslash.
							if (apath.Length > 0) { apath.Insert(0, "\\"); }
							apath.Insert(0, reader.GetString(2));
						} else {
							
							lParent = -1;
						}
					} catch (Exception Ex) { 
						
						EventLogger.Singleton.LogError("ChangeJournalDB::GetPath", Ex.ToString());
						lParent = -1;
					} finally {
						
						// The reader is closed and released on each step so the cached command can
						// run again on the next step.
						if (null != reader) { reader.Close(); }
						if (null != reader) { reader.Dispose(); }
						
						reader = null;
					}
				}
			} catch (Exception Ex) {
				
				EventLogger.Singleton.LogError("ChangeJournalDB::GetPath", Ex.ToString());
			} finally {
				
				Monitor.Exit(_syncRoot);
			}
			
			// A non-empty result always ends in a backslash; when the first lookup finds no row,
			// the result is the empty string.
			if ((apath.Length > 0) && (!apath.ToString().EndsWith("\\"))) { apath.Append("\\"); }
			
			return apath.ToString();
		}

		/// <summary>
		/// Only stores the volume; no connection exists until Open.
		/// </summary>
		public ChangeJournalDB(string volume) {
		
			_syncRoot = new object();
			
			_connection = null;
			
			_volume = volume;
			_disposed = false;
		}
		
		private void Destroy() {

			Release();
		}

		/// <summary>
		/// Both branches end in Release, the true branch by way of Destroy.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing) {

			if (bDisposing) {

				Destroy();
			} else {

				Release();
			}
		}
		
		public void Dispose() {
		
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
	
	/// <summary>
	/// Process-wide holder of the volume databases. It locks the dictionary for lookups and locks
	/// each ChangeJournalDB object itself around Close; that outer lock is separate from the
	/// database's own _syncRoot.
	/// </summary>
	internal class ChangeJournalDirectoryDBManager : IDisposable {
	
		/*Elements*/
			static protected ChangeJournalDirectoryDBManager _instance = new ChangeJournalDirectoryDBManager();
			
			protected Dictionary<string, ChangeJournalDB> _directories;
		/*Elements*/
	
		protected ChangeJournalDirectoryDBManager() {
			
			_directories = new Dictionary<string, ChangeJournalDB>();
			
			// Registers the collation class with System.Data.SQLite once, when the singleton is
			// built, so connections opened later can use it.
			System.Data.SQLite.SQLiteFunction.RegisterFunction(typeof(ValbeTro.SQLiteCaseInsensitiveCollation));
		}
	
		/*methods*/
			protected ChangeJournalDB OpenConnection(string name) {
			
				ChangeJournalDB newChangeJournalDB = new ChangeJournalDB(name);
				newChangeJournalDB.Open();
				
				return newChangeJournalDB;
			}
			
			private void Destroy() {

				Release();
			}

			private void Release() {

				// The dictionary is copied to a local and its values are snapshotted under its
				// lock, so each Close runs without holding the dictionary lock. The databases are
				// closed but stay in the dictionary.
				Dictionary<string, ChangeJournalDB> directories = _directories;

				if (null != directories) {

					List<ChangeJournalDB> aDirectories = null;

					Monitor.Enter(directories);
					try {
						
						aDirectories = new List<ChangeJournalDB>();
						aDirectories.AddRange(_directories.Values);
					} finally { 
						
						Monitor.Exit(_directories);
					}
					
					if (null != aDirectories) {
						
						for (int i = 0, j = aDirectories.Count; i < j; i ++) {
							
							ChangeJournalDB aManifest = aDirectories[i];
							
							// Locking the database object keeps this Close from running at the
							// same time as a caller that took that lock and later releases it
							// through Unlock.
							Monitor.Enter(aManifest);
							try {
							
								aManifest.Close();
							} finally {
								
								Monitor.Exit(aManifest);
							}
						}
					}
				}
			}
			
			[HandleProcessCorruptedStateExceptions]
			protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing) {

				if (bDisposing) {

					Destroy();
				} else {

					Release();
				}
			}
			
			/// <summary>
			/// Releases a monitor on the database object that the caller already holds;
			/// Monitor.Exit throws SynchronizationLockException if the calling thread does not own
			/// it.
			/// </summary>
			public void Unlock(ChangeJournalDB manifest) { if (null != manifest) { Monitor.Exit(manifest); } }
			
			/// <summary>
			/// An unknown name does nothing. The lookup runs under the dictionary lock, but Close
			/// itself runs outside it, under the database object's own lock.
			/// </summary>
			public void Close(string name) {
				
				ChangeJournalDB aManifest = null;
				
				Monitor.Enter(_directories);
				
				try {
					
					if (_directories.ContainsKey(name)) { aManifest = _directories[name]; }
				} finally { 
					
					Monitor.Exit(_directories);
				}
				
				if (null != aManifest) {
				
					Monitor.Enter(aManifest);
					try {
					
						aManifest.Close();
					} finally {
						
						Monitor.Exit(aManifest);
					}
				}
			}
			
			public void Dispose() {
			
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		/*methods*/
		
		/*properties*/
			static public ChangeJournalDirectoryDBManager Singleton {
				
				get {
					
					// No lock is taken here; the null check only matters if _instance has been
					// cleared after the static initializer ran.
					if (null == _instance) { _instance = new ChangeJournalDirectoryDBManager(); }
					
					return _instance;
				}
			}	
		/*properties*/
	}
}
