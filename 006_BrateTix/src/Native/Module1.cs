/*
 * Connects native COM-style objects to managed code: small forwarding methods cast raw pointers
 * and pass them to helper routines, and GCHandle-based slots let native structures hold a
 * ManualResetEvent, a BackupManager or a BackupEventHandler. Each slot goes through Init, then
 * Assign, then Get or Deref, and finally Free, because every accessor rebuilds the handle from the
 * 32-bit value that Init wrote into the slot's first four bytes. Interface entry points return
 * integer status codes: zero on success, fixed negative codes for null out-pointers or members
 * that do nothing, and Marshal.GetHRForException after logging when a managed call throws. File
 * and rule maintenance moves backed-up trees into a backing store, reads include rules and
 * directory paths from SQLite, and migrates legacy rule databases into LegacyRules.db3 before
 * importing them.
 */
namespace Native {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    internal partial class Module1
    {
        /// <summary>
        /// Reinterprets the service pointer as ATL.vj and returns whatever dkl returns, unchanged.
        /// </summary>
        internal static unsafe int CallServiceModule(CWDBackupService* service)
        {
            // The cast does not change the address, so dkl sees the same object the caller passed.
            return dkl((ATL.vj*)service);
        }
        /// <summary>
        /// Subscribes ExceptionHandler to the AppDomain's unhandled-exception event; each call adds
        /// another subscription, so calling it twice makes the handler run twice per exception.
        /// </summary>
        internal static void SetUnhandledExceptionDelegate()
        {
            System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(ExceptionHandler);
        }
        /// <summary>
        /// Passes both arguments straight to ServiceHelper.ModifyPrivilege and returns its status;
        /// fEnable is forwarded as an int, not a bool.
        /// </summary>
        internal static unsafe int ModifyPrivilege(char* szPrivilege, int fEnable)
        {
            return Native.ServiceHelper.ModifyPrivilege(szPrivilege, fEnable);
        }
        [DebuggerStepThrough, SecuritySafeCritical]
        internal static unsafe vl* InitEventRoot(vl* root)
        {
            // Allocates a normal handle with no target yet, so the slot exists before anything is
            // assigned; a Get on it before Assign returns null.
            IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
            *(int*)root = handle.ToInt32();
            // Returns the same pointer so the call can be used inline in initialisation
            // expressions.
            return root;
        }
        [SecurityCritical, DebuggerStepThrough]
        internal static unsafe void FreeEventRoot(vl* root)
        {
            // Rebuilds the handle from the 32-bit value that InitEventRoot stored in the slot.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            // Free releases the handle table entry, after which the managed event is no longer
            // kept alive by this slot.
            handle.Free();
            *(int*)root = 0;
        }
        [DebuggerStepThrough, SecurityCritical]
        internal static unsafe vl* AssignEventRoot(vl* root, ManualResetEvent value)
        {
            // Only the target is replaced and the handle stays the same, so the value stored in
            // the slot remains valid and needs no rewrite.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            // Assigning null is allowed and simply clears the reference held by the slot.
            handle.Target = value;
            return root;
        }
        [SecuritySafeCritical]
        internal static unsafe ManualResetEvent GetEventRoot(vl* root)
        {
            // If the slot was zeroed by FreeEventRoot, FromIntPtr receives a zero pointer and
            // throws instead of reading a released handle.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            // A null target casts to null, and a target of another type throws
            // InvalidCastException.
            return (ManualResetEvent)handle.Target;
        }
        [SecuritySafeCritical]
        internal static unsafe ManualResetEvent DerefEventRoot(vl* root)
        {
            // Performs the same lookup and cast as GetEventRoot.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            return (ManualResetEvent)handle.Target;
        }
        [DebuggerStepThrough, SecuritySafeCritical]
        internal static unsafe vm* InitManagerRoot(vm* root)
        {
            // Same scheme as InitEventRoot, but for the slot that holds a BackupManager.
            IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
            *(int*)root = handle.ToInt32();
            return root;
        }
        [DebuggerStepThrough, SecurityCritical]
        internal static unsafe void FreeManagerRoot(vm* root)
        {
            // Requires a slot set up by InitManagerRoot and not yet freed.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            // After this, the slot is zeroed, so any later Get or Assign on it fails inside
            // GCHandle.FromIntPtr.
            handle.Free();
            *(int*)root = 0;
        }
        [DebuggerStepThrough, SecurityCritical]
        internal static unsafe vm* AssignManagerRoot(vm* root, WDBackupLibrary.BackupManager value)
        {
            // The handle is reused, so the slot value written by InitManagerRoot stays correct
            // after reassignment.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            handle.Target = value;
            return root;
        }
        [SecuritySafeCritical]
        internal static unsafe WDBackupLibrary.BackupManager GetManagerRoot(vm* root)
        {
            // Returns null when nothing has been assigned since InitManagerRoot.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            return (WDBackupLibrary.BackupManager)handle.Target;
        }
        [DebuggerStepThrough, SecuritySafeCritical]
        internal static unsafe vn* InitHandlerRoot(vn* root)
        {
            // Same scheme as InitEventRoot, but for the slot that holds a BackupEventHandler
            // delegate.
            IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
            *(int*)root = handle.ToInt32();
            return root;
        }
        [SecurityCritical, DebuggerStepThrough]
        internal static unsafe void FreeHandlerRoot(vn* root)
        {
            // Requires a slot set up by InitHandlerRoot and not yet freed.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            // Releasing the handle lets the delegate be collected once no other reference holds
            // it.
            handle.Free();
            *(int*)root = 0;
        }
        [SecurityCritical, DebuggerStepThrough]
        internal static unsafe vn* AssignHandlerRoot(vn* root, BackupEventHandler value)
        {
            // Keeping the delegate as the handle's target keeps it alive for as long as the slot
            // is not freed.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            handle.Target = value;
            return root;
        }
        [SecuritySafeCritical]
        internal static unsafe BackupEventHandler GetHandlerRoot(vn* root)
        {
            // Returns null when no handler has been assigned since InitHandlerRoot.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            return (BackupEventHandler)handle.Target;
        }
        [SecuritySafeCritical]
        internal static unsafe BackupEventHandler DerefHandlerRoot(vn* root)
        {
            // Performs the same lookup and cast as GetHandlerRoot.
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)root));
            return (BackupEventHandler)handle.Target;
        }
        /// <summary>
        /// Returns a null pointer rather than a pointer to an empty buffer, so callers receive no
        /// string storage at all.
        /// </summary>
        internal static unsafe char* EmptyString()
        {
            return null;
        }
        internal static unsafe int GetTypeInfoCount(ATL.vp* dispatch, uint* pctinfo)
        {
            // A null out-pointer is rejected with a fixed negative status before anything is
            // written.
            if (pctinfo == null)
            {
                return -2147467261;
            }
            *pctinfo = 1;
            return 0;
        }
        /// <summary>
        /// Chooses between two paths by whether an outer object is supplied.
        /// </summary>
        internal static unsafe int CreateInstance(void* pv, _GUID* riid, void** ppv)
        {
            // Without an outer object the request goes to czq with a null outer pointer.
            if (pv == null)
            {
                return czq(null, riid, ppv);
            }
            // Any non-null outer object is refused through FailAggregatedCreateInstance.
            return FailAggregatedCreateInstance(pv, riid, ppv);
        }
        internal static unsafe void ReleaseModule(ATL.vk* module)
        {
            // Casts to ATL.CAtlModule and forwards to dkr.
            dkr((ATL.CAtlModule*)module);
        }
        internal static unsafe uint ClassFactoryReference(ATL.vu* factory)
        {
            // The reference operation works on the part of the factory located four bytes in, and
            // the count that bxz returns is passed back.
            return bxz((ATL.cc*)((byte*)factory + 4));
        }
        internal static unsafe int ClassFactoryQueryInterface(ATL.vu* factory, _GUID* iid, void** ppvObject)
        {
            // Forwards to bxx with the factory viewed as ATL.CComClassFactory.
            return bxx((ATL.CComClassFactory*)factory, iid, ppvObject);
        }
        internal static unsafe int FailAggregatedCreateInstance(void* outer, _GUID* riid, void** ppv)
        {
            // A null output pointer gets a fixed negative status and nothing is written.
            if (ppv == null)
            {
                return -2147467261;
            }
            *(int*)ppv = 0;
            return -2147221232;
        }
        internal static unsafe int QueryInterfaceManager(ATL.vy* manager, _GUID* iid, void** ppvObject)
        {
            // Both query paths forward the same pointer to cxi, so they answer identically.
            return cxi((CWDBackupManager*)manager, iid, ppvObject);
        }
        internal static unsafe uint ManagerObjectReference(ATL.vz* manager)
        {
            // The reference operation uses the part located 20 bytes into the object and returns
            // bzf's count.
            return bzf((ATL.cd*)((byte*)manager + 20));
        }
        internal static unsafe int QueryInterfaceManagerObject(ATL.vz* manager, _GUID* iid, void** ppvObject)
        {
            return cxi((CWDBackupManager*)manager, iid, ppvObject);
        }
        internal static unsafe void DestroyConnectionPoint(wa* point)
        {
            // Forwards to dai, which receives the point viewed as ATL.vr.
            dai((ATL.vr*)point);
        }
        internal static unsafe void InitLock(ATL.cc* section)
        {
            // The critical section used by InitLock and TermLock sits four bytes into the ATL.cc
            // object.
            dlc((ATL.CComCriticalSection*)((byte*)section + 4));
        }
        internal static unsafe void TermLock(ATL.cc* section)
        {
            // Uses the same four-byte offset as InitLock, so the two calls act on the same
            // section.
            dlb((ATL.CComSafeDeleteCriticalSection*)((byte*)section + 4));
        }
        /// <summary>
        /// Each construct helper returns its argument so calls can chain; this one passes through
        /// ConstructManager2Interface, ConstructManagerInterface and finally byy.
        /// </summary>
        internal static unsafe ATL.vp* ConstructDispatchImpl(ATL.vp* dispatch)
        {
            ConstructManager2Interface((IWDBackupManager2*)dispatch);
            return dispatch;
        }
        internal static unsafe ATL.vq* ConstructConnectionPointContainer(ATL.vq* container)
        {
            // Forwards to ccc and returns the container so callers can keep using the same
            // pointer.
            ccc((IConnectionPointContainer*)container);
            return container;
        }
        /// <summary>
        /// Passes the same address on as the base interface type.
        /// </summary>
        internal static unsafe IWDBackupManager2* ConstructManager2Interface(IWDBackupManager2* manager)
        {
            ConstructManagerInterface((IWDBackupManager*)manager);
            return manager;
        }
        internal static unsafe ATL.vr* ConstructConnectionPoint(ATL.vr* point)
        {
            // The base step does nothing but return the pointer, so the only work here is cgs on
            // the array four bytes in.
            ConstructConnectionPointBase((ATL.wh*)point);
            cgs((ATL.CComDynamicUnkArray*)((byte*)point + 4));
            return point;
        }
        internal static unsafe IWDBackupManager* ConstructManagerInterface(IWDBackupManager* manager)
        {
            // The end of the chain: byy receives the object viewed as IDispatch.
            byy((IDispatch*)manager);
            return manager;
        }
        /// <summary>
        /// Returns its argument unchanged; nothing is initialised here.
        /// </summary>
        internal static unsafe ATL.wh* ConstructConnectionPointBase(ATL.wh* point)
        {
            return point;
        }
        internal static unsafe int FinalConstruct(CWDBackupManager* manager)
        {
            // Hands a fresh managed object to cag for the part located 24 bytes into the manager,
            // then reports success without checking anything.
            cag((dp*)((byte*)manager + 24), new object());
            return 0;
        }
        /// <summary>
        /// Does nothing; no cleanup runs when the object is finally released.
        /// </summary>
        internal static unsafe void FinalRelease(CWDBackupManager* manager)
        {
        }
        internal static unsafe int ConnectShare(CWDBackupManager* manager, char* bstrUuidShare, char* bstrDomain, char* bstrUser, char* bstrPassword)
        {
            // Ignores every argument and always returns the same fixed negative status.
            return -2147467263;
        }
        internal static unsafe int GetMaxVersions(CWDBackupManager* manager, short* pVal)
        {
            // A null out-pointer is rejected before the static property is read.
            if (pVal == null)
            {
                return -2147467261;
            }
            try
            {
                *pVal = (short)WDBackupLibrary.BackupManager.MaxVersions;
            }
            catch (Exception ex)
            {
                // The exception message is logged under this member name, and the HRESULT mapped
                // from the exception is returned instead of letting it escape to the native
                // caller.
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::get_MaxVersions", ex.Message);
                return Marshal.GetHRForException(ex);
            }
            return 0;
        }
        internal static unsafe int PutMaxVersions(CWDBackupManager* manager, short newVal)
        {
            try
            {
                // Negative input wraps on the cast to ushort: for example, -1 becomes 65535 in the
                // default unchecked context.
                WDBackupLibrary.BackupManager.MaxVersions = (ushort)newVal;
            }
            catch (Exception ex)
            {
                // Failures from the setter are logged and turned into an HRESULT, just as in
                // GetMaxVersions.
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::put_MaxVersions", ex.Message);
                return Marshal.GetHRForException(ex);
            }
            return 0;
        }
        internal static unsafe int GetThrottle(CWDBackupManager* manager, short* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            *pVal = -1;
            return 0;
        }
        internal static unsafe int PutThrottle(CWDBackupManager* manager, short newVal)
        {
            // Accepts any value and returns success without storing it.
            return 0;
        }
        internal static unsafe int CanUpgrade(CWDBackupManager* manager, char* bstrSource, char* bstrDestination, short* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            // On success *pVal is left untouched, so the caller's value is whatever it was before;
            // the source and destination are never read.
            return 0;
        }
        /// <summary>
        /// Moves one file, or a whole directory tree, from the source into the destination tree,
        /// where each path's location is its text after the first relative.Length characters;
        /// relative is expected to be a prefix of entry.
        /// </summary>
        internal static void MoveToBackingStore(string entry, string destination, string relative)
        {
            // The extension check is case-insensitive, so .DCM files are also deleted instead of
            // moved, and they are never copied to the store.
            if (entry.ToLower().EndsWith(".dcm"))
            {
                MIVIRIO.File.Delete(entry);
                return;
            }
            // Matches an @ followed by a date and time in the form yyyy-MM-ddTHH;mm;ss, with
            // semicolons in place of colons.
            Regex timestamp = new Regex("@[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2};[0-9]{2};[0-9]{2}");
            Queue<string> directories = new Queue<string>();
            // Bit 16 of the attributes marks a directory; directories are queued for the walk
            // below, while a single file is handled right here.
            if (0u != (MIVIRIO.FAttributes.GetAttributes(entry) & 16u))
            {
                directories.Enqueue(entry);
            }
            else
            {
                // For example, entry C:\src\a\b.txt with relative C:\src and destination D:\store
                // gives D:\store\a\b.txt.
                string target = string.Format("{0}{1}", destination, entry.Substring(relative.Length));
                MIVIRIO.Directory.CreateDirectory(MIVIRIO.Path.GetDirectoryName(target));
                string fileName = MIVIRIO.Path.GetFileName(target);
                Match match = timestamp.Match(fileName);
                if (match.Success)
                {
                    // Every occurrence of the matched timestamp text in the name is replaced with
                    // @ plus a new GUID, so repeated moves of versioned files get distinct names.
                    target = MIVIRIO.Path.Combine(MIVIRIO.Path.GetDirectoryName(target), fileName.Replace(fileName.Substring(match.Index, match.Length), string.Format("@{0}", Guid.NewGuid())));
                }
                // An existing target is never overwritten, and the source file then stays where it
                // is; exceptions in this single-file case are not caught and reach the caller.
                if (!MIVIRIO.File.Exists(target))
                {
                    MIVIRIO.File.Move(entry, target);
                }
            }
            // Collects directories whose listing succeeded, in reverse order of visiting, for
            // deletion at the end.
            List<string> emptied = new List<string>();
            // Breadth-first walk: subdirectories are appended to the queue and files are handled
            // as they are listed.
            while (directories.Count != 0)
            {
                try
                {
                    string directory = directories.Dequeue();
                    // If listing fails, the outer catch logs it and the directory is left out of
                    // the emptied list, so it is not deleted.
                    string[] children = MIVIRIO.Directory.GetFileSystemEntries(directory);
                    for (int index = 0; index < children.Length; index++)
                    {
                        string child = children[index];
                        if (0u != (MIVIRIO.FAttributes.GetAttributes(child) & 16u))
                        {
                            directories.Enqueue(child);
                        }
                        else
                        {
                            // Each file has its own try, so one failed move is logged and the rest
                            // of the directory still gets processed.
                            try
                            {
                                if (child.ToLower().EndsWith(".dcm"))
                                {
                                    MIVIRIO.File.Delete(child);
                                    // Skips the move for deleted .dcm files, and they are not
                                    // counted as failures.
                                    continue;
                                }
                                // Builds the target the same way as the single-file case above,
                                // with the same timestamp renaming and the same no-overwrite rule.
                                string target = string.Format("{0}{1}", destination, child.Substring(relative.Length));
                                MIVIRIO.Directory.CreateDirectory(MIVIRIO.Path.GetDirectoryName(target));
                                string fileName = MIVIRIO.Path.GetFileName(target);
                                Match match = timestamp.Match(fileName);
                                if (match.Success)
                                {
                                    target = MIVIRIO.Path.Combine(MIVIRIO.Path.GetDirectoryName(target), fileName.Replace(fileName.Substring(match.Index, match.Length), string.Format("@{0}", Guid.NewGuid())));
                                }
                                if (!MIVIRIO.File.Exists(target))
                                {
                                    MIVIRIO.File.Move(child, target);
                                }
                            }
                            catch (Exception ex)
                            {
                                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::MoveToBackingStore", ex.Message);
                            }
                        }
                    }
                    // Inserting at the front reverses the visit order. For R, R\A and R\A\B, the
                    // visits go R, A, B and the list becomes B, A, R, so children are deleted
                    // before their parents.
                    emptied.Insert(0, directory);
                }
                catch (Exception ex)
                {
                    MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::MoveToBackingStore", ex.Message);
                }
            }
            // When entry was a file, nothing was queued and this loop deletes nothing.
            foreach (string directory in emptied)
            {
                try
                {
                    MIVIRIO.Directory.Delete(directory);
                }
                catch (Exception ex)
                {
                    // Note the argument order: the message comes first and the directory path
                    // second, unlike the other log calls here.
                    MIVIRIO.EventLogger.Singleton.LogError(ex.Message, directory);
                }
            }
        }
        /// <summary>
        /// The bool is marshalled as a single byte for the native caller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static unsafe bool IsExtensionIncluded(CWDBackupManager* manager, long UserID, long DestID, string extension, SQLiteConnection connection)
        {
            SQLiteCommand command = null;
            bool included = false;
            try
            {
                command = connection.CreateCommand();
                // UserID and DestID are formatted into the SQL text as numbers, while the
                // extension goes in as a parameter; a row counts only if both the rule and the
                // extension are marked Include = 1.
                command.CommandText = string.Format("SELECT COUNT(*) FROM [FileExtensions] INNER JOIN Rules ON FileExtensions.Rule_ID = Rules.Rule_ID WHERE ((Rules.User_ID = {0}) AND (Rules.Destination_ID = {1}) AND (FileExtensions.Extension = @Extension) AND (Rules.[Include] = 1) AND (FileExtensions.Include = 1))", UserID, DestID);
                command.Parameters.AddWithValue("@Extension", extension);
                object count = command.ExecuteScalar();
                // A null or DBNull result leaves the answer false; any non-zero count makes it
                // true. Query exceptions are not caught and reach the caller.
                if (null != count && typeof(DBNull) != count.GetType())
                {
                    included = 0L != Convert.ToInt64(count);
                }
            }
            finally
            {
                // The command is disposed even when the query throws.
                if (null != command)
                {
                    command.Dispose();
                }
            }
            return included;
        }
        /// <summary>
        /// Builds a bit mask with one query per pattern. For example, if only *.doc and *.wav are
        /// included, the result is 1 | 8 = 9.
        /// </summary>
        internal static unsafe uint GetIncludedCategories(CWDBackupManager* manager, long UserID, long DestID, SQLiteConnection connection)
        {
            uint categories = 0;
            // Patterns are compared as literal text against the stored Extension values, so *.*
            // matches only a row that stores exactly *.*.
            if (IsExtensionIncluded(manager, UserID, DestID, "*.doc", connection))
            {
                categories = categories | 1;
            }
            if (IsExtensionIncluded(manager, UserID, DestID, "*.pst", connection))
            {
                categories = categories | 2;
            }
            if (IsExtensionIncluded(manager, UserID, DestID, "*.movie", connection))
            {
                categories = categories | 4;
            }
            if (IsExtensionIncluded(manager, UserID, DestID, "*.wav", connection))
            {
                categories = categories | 8;
            }
            if (IsExtensionIncluded(manager, UserID, DestID, "*.*", connection))
            {
                categories = categories | 16;
            }
            if (IsExtensionIncluded(manager, UserID, DestID, "*.bmp", connection))
            {
                categories = categories | 32;
            }
            return categories;
        }
        /// <summary>
        /// Rebuilds a path by walking the Directories parent chain up from ID until a parent of -1,
        /// putting each name in front of what has been collected so far.
        /// </summary>
        internal static unsafe string GetDirectoryPath(CWDBackupManager* manager, long ID, SQLiteConnection connection)
        {
            StringBuilder path = new StringBuilder();
            SQLiteCommand command = null;
            try
            {
                command = connection.CreateCommand();
                command.CommandText = "SELECT [Parent_Directory_ID], [DirectoryName] FROM [Directories] WHERE [Directory_ID] = @ID";
                command.Parameters.Add(ValbeTro.DBFile.GetInt64Param("@ID"));
                // The command is prepared once and reused with a new @ID value on each step of the
                // walk.
                command.Prepare();
                // An initial ID of -1 runs no query and returns an empty string.
                while (-1L != ID)
                {
                    command.Parameters["@ID"].Value = ID;
                    SQLiteDataReader reader = null;
                    try
                    {
                        reader = command.ExecuteReader(CommandBehavior.SingleRow);
                        if (!reader.Read())
                        {
                            // A missing row anywhere in the chain throws away the partial path and
                            // returns an empty string.
                            return string.Empty;
                        }
                        ID = reader.GetInt64(0);
                        // Names are joined with no separator added. For example, row 7 holding
                        // docs\ with parent 3, and row 3 holding C:\ with parent -1, give
                        // C:\docs\.
                        path.Insert(0, reader.GetString(1));
                    }
                    finally
                    {
                        if (null != reader)
                        {
                            // The reader is closed on every step so the same command can run again
                            // on the next pass.
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                }
            }
            finally
            {
                if (null != command)
                {
                    command.Dispose();
                }
            }
            return path.ToString();
        }
        internal static unsafe long GetUserId(CWDBackupManager* manager, string user, SQLiteConnection connection)
        {
            SQLiteCommand command = null;
            // Stays -1 when no user has that name or the value is null.
            long userId = -1;
            try
            {
                command = connection.CreateCommand();
                command.CommandText = "SELECT [User_ID] FROM [Users] WHERE [Name] = @Name";
                command.Parameters.AddWithValue("@Name", user);
                object value = command.ExecuteScalar();
                if (null != value && typeof(DBNull) != value.GetType())
                {
                    userId = Convert.ToInt64(value);
                }
            }
            finally
            {
                if (null != command)
                {
                    command.Dispose();
                }
            }
            return userId;
        }
        internal static unsafe void ImportLegacyRules(CWDBackupManager* manager, WDCollections.WDDictionary dictionary, string RULES)
        {
            SQLiteConnection connection = null;
            try
            {
                // Opens the rules file at path RULES with a 60-second default timeout, full
                // synchronous writes, delete journal mode and UTF-16 text, then passes the open
                // connection to dcd.
                connection = new SQLiteConnection(string.Format("Data Source = {0}; Default Timeout = 60; Synchronous = Full; Journal Mode = Delete; UseUTF16Encoding = True;", RULES));
                connection.Open();
                dcd(manager, dictionary, connection);
            }
            finally
            {
                // The connection is closed and disposed even if dcd throws; the exception still
                // reaches the caller.
                if (null != connection)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
        }
        /// <summary>
        /// Produces LegacyRules.db3 under the program-data company folder from whichever older
        /// store exists, and the compact database takes priority over Settings.db3.
        /// </summary>
        internal static void ConvertLegacyRules()
        {
            try
            {
                string rules = MIVIRIO.Path.Combine(MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProgramData(), MIVIRIO.SpecialFolderPath.CompanyName()), MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProductName(), "LegacyRules.db3"));
                string compactDatabase = MIVIRIO.Path.Combine(MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProgramData(), MIVIRIO.SpecialFolderPath.CompanyName()), "WDFME\\WDFME.sdf");
                string settings = MIVIRIO.Path.Combine(MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProgramData(), MIVIRIO.SpecialFolderPath.CompanyName()), "WDFME\\Settings.db3");
                // The product folder is created first so both conversion paths can write the rules
                // file into it.
                MIVIRIO.Directory.CreateDirectory(MIVIRIO.Path.GetParentPath(rules));
                if (MIVIRIO.File.Exists(compactDatabase))
                {
                    // dby receives the compact database path as its source and the rules path as
                    // its destination.
                    dby(compactDatabase, rules);
                }
                else if (MIVIRIO.File.Exists(settings))
                {
                    // The replace comes before the folder delete, because deleting first would
                    // remove Settings.db3 before its contents reached the rules path.
                    MIVIRIO.File.Replace(settings, rules);
                    MIVIRIO.Directory.Delete(System.IO.Path.GetDirectoryName(settings), true);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the method returns nothing, so callers cannot tell
                // whether conversion happened.
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::ConvertLegacyRules", ex.Message);
            }
        }
        internal static unsafe int UpgradeFrom13(CWDBackupManager* manager, IUnknown* punk)
        {
            try
            {
                // The COM object is unwrapped to its managed form; the cast throws if it is not a
                // WDDictionary, and that case is logged and returned as an HRESULT below.
                WDCollections.WDDictionary dictionary = (WDCollections.WDDictionary)Marshal.GetObjectForIUnknown(new IntPtr(punk));
                // The same path that ConvertLegacyRules fills.
                string rules = MIVIRIO.Path.Combine(MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProgramData(), MIVIRIO.SpecialFolderPath.CompanyName()), MIVIRIO.Path.Combine(MIVIRIO.SpecialFolderPath.ProductName(), "LegacyRules.db3"));
                // When no rules file exists, nothing is imported and the method still reports
                // success.
                if (MIVIRIO.File.Exists(rules))
                {
                    ImportLegacyRules(manager, dictionary, rules);
                }
            }
            catch (Exception ex)
            {
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::UpgradeFrom13", ex.Message);
                return Marshal.GetHRForException(ex);
            }
            return 0;
        }
        /// <summary>
        /// This group of shadow-copy members and the later manifest and share members do no work:
        /// getters reject a null pointer first, then all of them return the same fixed negative
        /// status.
        /// </summary>
        internal static unsafe int GetEnableVolumeShadowCopy(CWDBackupManager* manager, short* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            return -2147467263;
        }
        internal static unsafe int PutEnableVolumeShadowCopy(CWDBackupManager* manager, short newVal)
        {
            return -2147467263;
        }
        internal static unsafe int GetEnableVolumeShadowCopySize(CWDBackupManager* manager, short* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            return -2147467263;
        }
        internal static unsafe int PutEnableVolumeShadowCopySize(CWDBackupManager* manager, short newVal)
        {
            return -2147467263;
        }
        internal static unsafe int GetVolumeShadowCopySize(CWDBackupManager* manager, long* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            return -2147467263;
        }
        internal static unsafe int PutVolumeShadowCopySize(CWDBackupManager* manager, long newVal)
        {
            return -2147467263;
        }
        internal static unsafe int GetVolumeShadowCopySchedule(CWDBackupManager* manager, ushort* pVal)
        {
            if (pVal == null)
            {
                return -2147467261;
            }
            return -2147467263;
        }
        internal static unsafe int PutVolumeShadowCopySchedule(CWDBackupManager* manager, ushort newVal)
        {
            return -2147467263;
        }
        internal static unsafe int CommitAllManifests(CWDBackupManager* manager)
        {
            return -2147467263;
        }
        internal static unsafe int CloseAllManifests(CWDBackupManager* manager)
        {
            return -2147467263;
        }
        internal static unsafe int RegisterShare(CWDBackupManager* manager, char* bstrUUID, char* bstrUNC)
        {
            return -2147467263;
        }
        internal static unsafe void DestroyManagerObject(ATL.wn* manager)
        {
            // Forwards to dlm, which receives the object viewed as ATL.wp.
            dlm((ATL.wp*)manager);
        }
        internal static unsafe int DeleteSchedule(CWDBackupManager* manager, char* bstrSource, char* bstrDestination)
        {
            try
            {
                // new string on each pointer copies characters up to the first null character; a
                // null pointer becomes an empty string.
                WDBackupLibrary.Scheduler.BackupScheduler.DeleteSchedule(new string(bstrSource), new string(bstrDestination));
                return 0;
            }
            catch (Exception ex)
            {
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::DeleteSchedule", ex.Message);
                return Marshal.GetHRForException(ex);
            }
        }
        internal static unsafe int EnableTask(CWDBackupManager* manager, char* bstrSource, char* bstrDestination, short vbEnabled)
        {
            try
            {
                // Any non-zero vbEnabled, including -1, counts as enabled.
                WDBackupLibrary.Scheduler.BackupScheduler.EnableTask(new string(bstrSource), new string(bstrDestination), 0 != vbEnabled);
                return 0;
            }
            catch (Exception ex)
            {
                // Scheduler failures are logged and returned as an HRESULT rather than thrown
                // across to the native caller.
                MIVIRIO.EventLogger.Singleton.LogError("CWDBackupManager::EnableTask", ex.Message);
                return Marshal.GetHRForException(ex);
            }
        }
    }
}
