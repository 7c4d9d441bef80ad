using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using MIVIRIO;

namespace ValteFenWin32.Functions
{
    // it is imperative that this type is created first and the garbage collector released it last
    // VSS.NET is good at releasing resources if hosted but not reliable at all
    // the use of this type should be treated as a using {} or try finally {}

    /// <summary>
    /// Provides access to a directory on an NTFS filesystem that has Volume Shadow Copy (VSS) enabled
    /// require use of ManagedVssCustomIo.dll to encapsulate scripting using VSS
    /// </summary>
    public class Win32VssFolder : Win32Folder
    {
        /// <summary>
        /// Snapshot context used when writers are enlisted; the value passed to SnapshotVolumes
        /// depends only on ShadowCopyEnlistWriters.
        /// </summary>
        private const uint VSS_CTX_BACKUP = 0;

        /// <summary>
        /// Snapshot context used by default, when writers are not enlisted.
        /// </summary>
        private const uint VSS_CTX_FILE_SHARE_BACKUP = 0x00000010;
        //
        // enlisting the writers can be slow or hang the system
        // this enables VSS.NET to do the script which enlists writers
        // defaults to false
        //
        private static bool? _shadowCopyEnlistWriter = null;
        public static bool ShadowCopyEnlistWriters
        {
            private get
            {
                // An unset flag reads as false, so writers are enlisted only when a caller sets
                // this to true.
                if (!_shadowCopyEnlistWriter.HasValue) _shadowCopyEnlistWriter = false;
                return _shadowCopyEnlistWriter.Value;
            }

            // Read only when a volume's first snapshot is created, so setting it later does not
            // change snapshots already open.
            set
            {
                _shadowCopyEnlistWriter = value;
            }
        }

        /// <summary>
        /// Call recermsively to free up reference count
        /// </summary>
        /// <param name="name"></param>
        public override ValteFen.Functions.IFolder Folder(string name)
        {

            var fold = GetTokens(name);

            // Several tokens: an intermediate folder is built from the session folder plus tokens
            // 1 to n-2, and the last token is opened inside it. Token 0 is skipped, and the
            // session folder is appended with no separator after it.
            if (fold.Length > 1)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(@"{0}", Session.Folder.FullName);
                for (int i = 1; i < fold.Length - 1; i++)
                {
                    sb.AppendFormat(@"{0}\", fold[i]);
                }
                Win32VssFolder fa = new Win32VssFolder(sb.ToString(), this);
                return new Win32VssFolder(fold[fold.Length - 1], fa);
            }
            else
            {
                // One token: the result is the root of the session folder's drive, not a child
                // named by the argument, so it takes its own reference on that volume's snapshot.
                fold = Session.Tokenize(Session.Folder.FullName);
                return new Win32VssFolder(string.Format(@"{0}\", fold[0]), this.Session);
            }
        }

        /// <summary>
        /// Call recermsively to free up reference count
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public override ValteFen.Functions.IFile File(string name)
        {
            var fold = GetTokens(name);

            if (fold.Length > 1)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(@"{0}", Session.Folder.FullName);
                for (int i = 1; i < fold.Length - 1; i++)
                {
                    sb.AppendFormat(@"{0}\", fold[i]);
                }
                // The intermediate folder is built inside this one, so the file reads through this
                // folder's snapshot and takes no reference of its own.
                Win32VssFolder fa = new Win32VssFolder(sb.ToString(), this);
                return new Win32VssFile(fold[fold.Length - 1], fa);
            }
            else
            {
                return new Win32VssFile(name, this);
            }
        }

        /// <summary>
        /// Returns a snapshot device shadow volume file handle to compare with pending transfer file
        /// in the event that the file is remotely locked by external programs
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public IStream OpenFileStream(string file)
        {
            // Yields null when the returned object is not an IStream. VSS is set only by the
            // session constructor, so a folder built from a parent has no snapshot here.
            return VSS.OpenFileStream(file) as IStream;
        }

        /// <summary>
        /// A static dictionary of open Volume shadow snapshots.
        /// The host is responsible for guaranteeing that snapshots are in turn closed in the case of a COM exception (or nonzero HRESULT).
        /// All references to the volume and WDLockedFiles must be released and collected to handle this.
        /// WDLockedFiles.BackupFiles holds a cache of files to locks that must be released.
        /// </summary>
        static Dictionary<string, ShadowCopyRef> _map = new Dictionary<string, ShadowCopyRef>(StringComparer.InvariantCultureIgnoreCase);

        #region DESTRUCTOR

        /// <summary>
        /// Synchronization issue, what if two folders in different threads access the same VSS volume on creation?
        /// What about OpenFileStream() below accessing the VSS property?  Any multithreaded access to these properties
        /// must be serialized.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="session"></param>
        public Win32VssFolder(string name, ValteFen.Factories.ISession session)
            : base(name, session)
        {
            // The volume root is the key into the shared snapshot map, so every folder on one
            // volume shares one snapshot.
            Volume = VolumeInfo.RootFromPath(this.FullName);  // only tested with ntfs volumes

            // maintain backups for each volume keeping the volume open as long as a directory exists on it
            lock (typeof(Win32VssFolder))
            {
                // Creating the snapshot inside the lock keeps two threads from snapshotting the
                // same volume. If the constructor throws, no entry is added and the exception
                // passes to the caller.
                if (!_map.ContainsKey(Volume)) _map[Volume] = new ShadowCopyRef(Volume);

                // inc ref count and set the private _VSS object
                if (_map.ContainsKey(Volume))
                {
                    // Each folder holds one reference; Dispose takes it back and closes the
                    // snapshot when the count reaches zero.
                    _map[Volume].ReferenceCount += 1;
                    VSS = _map[Volume].VSS;
                }
            }
        }

        /// <summary>
        /// This constructor does not touch the map, so Volume stays null and Dispose leaves every
        /// snapshot count as it is.
        /// </summary>
        public Win32VssFolder(string name, ValteFen.Functions.IFolder parent = null)
            : base(name, parent)
        { }

        readonly string Volume;
        private WDLockedFiles.IBackupFiles VSS { get; set; }

        /// <summary>
        /// One snapshot per volume, created on construction and closed on Dispose. It is reached
        /// only under the Win32VssFolder lock.
        /// </summary>
        class ShadowCopyRef : IDisposable
        {
            /// <summary>
            /// These functions are a violation of thread safety but at this point a dictionary protects against thread collisions
            /// </summary>
            readonly string Volume;
            internal WDLockedFiles.IBackupFiles VSS { get; private set; }
            internal int ReferenceCount { get; set; }

            internal ShadowCopyRef(string volume)
            {
                Volume = volume;
                ReferenceCount = 0;

                try
                {
                    // The snapshot object is the managed WDLockedFiles.BackupFiles: creating a COM
                    // class by CLSID aborts Mono.
                    VSS = new WDLockedFiles.BackupFiles();
                    VSS.SnapshotVolumes(new[] { Volume }, ShadowCopyEnlistWriters ? VSS_CTX_BACKUP : VSS_CTX_FILE_SHARE_BACKUP);
                    EventLogger.Singleton.LogInformation("VSS Snapshot", Volume);
                }
                catch
                {
                    // won't call dispose unless we are doing this in our own using statement
                    if (VSS != null) try { Marshal.ReleaseComObject(VSS); }
                        catch { }
                        finally { VSS = null; }

                    // Rethrown after release so the caller never receives a half-built entry.
                    throw;
                }
            }

            public virtual void Dispose()
            {
                try
                {
                    lock (typeof(ShadowCopyRef))
                    {
                        if (VSS != null)
                        {
                            // The snapshot is closed before the COM object is released; a close
                            // failure is logged and the release still runs.
                            try { VSS.CloseSnapshot(true); }
                            catch (Exception e) { EventLogger.Singleton.LogError(e.Message, string.Empty); }

                            // VSS is cleared even if the release throws, so a second Dispose does
                            // nothing.
                            try { if (Marshal.IsComObject(VSS)) Marshal.ReleaseComObject(VSS); }
                            finally { VSS = null; }

                            EventLogger.Singleton.LogInformation("VSS release", Volume);
                        }
                    }
                }
                catch (Exception e)
                {
                    EventLogger.Singleton.LogError(e.Message, string.Empty);
                }
            }
        }

        /// <summary>
        /// Call snapshot close if we are owner
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                lock (typeof(Win32VssFolder))
                {
                    try
                    {
                        // Only this folder's reference is dropped; the shared object stays alive
                        // while the map entry exists.
                        VSS = null;  // release object reference try to force release the shadow copy

                        if (!string.IsNullOrEmpty(Volume) && _map.ContainsKey(Volume))
                        {
                            _map[Volume].ReferenceCount -= 1;
                            // A count of zero or below closes the snapshot and removes the entry,
                            // so the next folder on this volume takes a new snapshot.
                            if (_map[Volume].ReferenceCount <= 0)
                            {
                                try { _map[Volume].Dispose(); }
                                catch (Exception e) { EventLogger.Singleton.LogError(e.Message, string.Empty); }

                                _map.Remove(Volume);
                            }
                        }
                    }
                    catch (Exception e) { EventLogger.Singleton.LogError(e.Message, string.Empty); }
                }

                if (disposing)
                {
                    Session = null;
                    Parent = null;
                    Root = null;
                }
            }
            // Set outside the check, so repeated calls are harmless.
            Disposed = true;
        }
        #endregion
    }
}
