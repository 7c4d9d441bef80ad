/*
 * Runs one backup pairing, from a source session to a destination session, on a background task. A
 * named mutex built from both base paths lets only one run per pairing proceed at a time. Start
 * logs in to both sides, resolves the destination store folder and launches either a scheduled run
 * (one incremental pass) or a continuous run (an incremental pass, then a wait loop driven by
 * events, a timer and the change journal). An incremental pass builds a work queue from the rules
 * and the stored journal data, replays journal changes from StartUSN, then drains the queue in
 * PerformFullScan. Every change and queued file reaches ProcessEntry and FileBackup, which copy to
 * a temporary item, keep older versions and record results in SourceManifest. SyncRoot guards the
 * shared path lists, the queue and the journal cursor, and CancelTokenSource stops every loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using MIVIRIO;
using WDUtilities;
using WDRegistry;
using ValteFen;
using ValteFen.Extensions;
using ValteFen.Factories;
using ValteFen.Functions;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace WDBackupLibrary
{
    /// <summary>
    /// IRules is implemented here so that WorkItem.Process(this) and item.GetDestinationItem(this)
    /// can call back into this object for rule matching (MatchBackup) and for whether a path is
    /// already covered (IsHandled).
    /// </summary>
    class BackupSourceToDestination : IRules
    {
        /// <summary>
        /// Guards ProcessQueue, IncrementalPaths, FullScanPaths, ChangedScanPaths and the
        /// StartUSN/JournalID pair. These are read and written both by the backup task and by
        /// change callbacks raised while work items or the journal are being processed.
        /// </summary>
        private object SyncRoot = new object();
        /// <summary>
        /// Category set returned by the most recent Rules.GetBackupSet call. It is stamped on every
        /// work item and on saved journal data, and CheckForMissingFiles reads it to choose which
        /// diff tables to walk.
        /// </summary>
        private Categories Flags = Categories.None;

        /// <summary>
        /// Rules are reloaded at the start of every InitializeWorkQueue and whenever
        /// OnBackupChanged reports that this pairing was enabled.
        /// </summary>
        internal readonly BackupRules Rules;

        /// <summary>
        /// Identity of the source change journal, read in the constructor and refreshed after each
        /// successful playback. Saved folder cursors are trusted only when their stored journal ID
        /// equals this value.
        /// </summary>
        private string JournalID = string.Empty;
        /// <summary>
        /// Journal position, kept as a string, from which playback starts. InitializeWorkQueue can
        /// lower it to the oldest saved folder cursor. ProcessJournalChanges moves it forward after
        /// a full playback. It stays empty when the journal cannot be created.
        /// </summary>
        private string StartUSN = string.Empty;

        /// <summary>
        /// Background task created by Start; it runs either the scheduled or the continuous action.
        /// </summary>
        public Task Task { get; private set; }

        /// <summary>
        /// When true, ProcessEntry checks BackupManager.IsTrialExpired before each entry and
        /// disables the pairing once that reports true.
        /// </summary>
        public bool IsTrialPeriodBound { get; private set; }

        public ISession SourceSession { get; private set; }
        public ISession DestinationSession { get; private set; }

        /// <summary>
        /// Per-volume folder under the machine folder on the destination. Start sets it before any
        /// backup work runs, and FileBackup refuses to copy when it no longer exists.
        /// </summary>
        public IFolder DestinationStore { get; private set; }
        /// <summary>
        /// Destination folder named after the source machine. It holds the metadata file that
        /// WriteMetaData writes only once.
        /// </summary>
        public IFolder DestinationMachine { get; private set; }

        /// <summary>
        /// Manifest ID of the source base path; both IDs are looked up under the source base path.
        /// </summary>
        private long SourceID { get; set; }
        /// <summary>
        /// Manifest ID for the destination. Every per-destination row (journal data, file errors,
        /// shadow-copy queue, statistics) is keyed by it.
        /// </summary>
        private long DestinationID { get; set; }

        /// <summary>
        /// Cancelling this token ends the wait loop, makes MatchBackup return Disabled, interrupts
        /// copies and the throttle sleep, and stops journal playback.
        /// </summary>
        public CancellationTokenSource CancelTokenSource { get; private set; }
        /// <summary>
        /// Manual-reset event that requests a rescan. OnBackupChanged, folder changes in
        /// ProcessEntry and the timer (when no journal is used) set it. The wait loop and
        /// PerformIncrementalBackup reset it when they start the rescan.
        /// </summary>
        public ManualResetEvent ScanNewItemsEvent { get; private set; }
        /// <summary>
        /// Auto-reset event, created signaled, so the first incremental pass retries recorded file
        /// errors. CheckTimes signals it again once RetryTimeInMinutes have passed.
        /// </summary>
        public AutoResetEvent RetryNowEvent { get; private set; }
        /// <summary>
        /// Auto-reset event, created signaled. When it is signaled at the time PerformFullScan
        /// reaches ShadowCopyFiles, the full shadow-copy queue is processed instead of the initial
        /// subset.
        /// </summary>
        public AutoResetEvent ShadowCopyNowEvent { get; private set; }
        /// <summary>
        /// Manual-reset event set by the one-minute timer in WaitForStop. CheckTimes resets it, so
        /// each tick is handled once.
        /// </summary>
        public ManualResetEvent CheckTimesEvent { get; private set; }
        /// <summary>
        /// Set by the task once it owns the mutex. Start waits up to one second on it.
        /// </summary>
        public ManualResetEvent StartedEvent { get; private set; }

        /// <summary>
        /// Relative destination path of the machine folder; Start fills it.
        /// </summary>
        public string MachinePath { get; private set; }
        /// <summary>
        /// Relative destination path of the per-volume store; Start fills it.
        /// </summary>
        public string DestinationPath { get; private set; }

        /// <summary>
        /// Work items to process in FIFO order. Explicit files are queued before folders, so
        /// PerformFullScan handles them first.
        /// </summary>
        private Queue<WorkItem> ProcessQueue { get; set; }
        /// <summary>
        /// Folders whose changes are followed through the journal. The list is kept sorted with
        /// CurrentCultureIgnoreCase so BinarySearch works in IsHandled and when inserting. Every
        /// insert uses the complement of a failed search to keep that order.
        /// </summary>
        private List<string> IncrementalPaths { get; set; }
        /// <summary>
        /// Folders queued for a full walk in the current pass, kept sorted the same way as
        /// IncrementalPaths.
        /// </summary>
        private List<string> FullScanPaths { get; set; }
        /// <summary>
        /// Folders that changed while the backup was running. The list is sorted with the default
        /// comparer because its BinarySearch passes none. The next InitializeWorkQueue merges it
        /// into the queued paths and then clears it.
        /// </summary>
        private List<string> ChangedScanPaths { get; set; }

        public uint ResultCode { get; private set; }

        /// <summary>
        /// Scheduled run. The mutex is requested with initial ownership, so only the thread that
        /// created it owns it; when another run already holds the same name, this run does nothing
        /// and never sets StartedEvent.
        /// </summary>
        Action<BackupSourceToDestination> actionStartScheduledBackup = (x) =>
            {
                bool createdNew = false;
                using (Mutex mutex = new Mutex(true, x.MutexName, out createdNew))
                {
                    if (createdNew)
                    {
                        try
                        {
                            // Lets Start stop waiting as soon as the run has begun.
                            x.StartedEvent.Set();
                            // Ensures the shadow-copy signal is still pending when PerformFullScan
                            // checks it. That makes this run process the whole shadow-copy queue
                            // and update LastShadowCopyTime.
                            x.ShadowCopyNowEvent.Set();
                            // Subscribed only while the pass runs, so rule changes made during it
                            // can reload rules or cancel. The matching removal in finally works
                            // because delegates for the same target and method compare equal.
                            BackupRules.Events.BackupChanged += new BackupChangedHandler(x.OnBackupChanged);
                            // Verifies the destination and marks the pass as scheduled.
                            // OnBackupChanged then does not cancel it when the pairing is switched
                            // to non-continuous.
                            x.PerformIncrementalBackup(true, true);
                            // Flushes manifest changes made during the run before the success
                            // message is logged.
                            SourceManifest.Commit(x.SourceSession.BasePath);
                            EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformIncrementalBackup",
                                String.Format("Exited: {0} => {1} {2}", x.SourceSession.BasePath, x.DestinationSession.BasePath,
                                        x.DestinationSession.FriendlyName));
                        }
                        catch (Exception ex)
                        {
                            EventLogger.Singleton.LogError("BackupSourceToDestination.PerformIncrementalBackup", String.Format("{0} - {1} => {2} {3}",
                                ex.ToString(), x.SourceSession.BasePath, x.DestinationSession.BasePath, x.DestinationSession.FriendlyName));
                        }
                        finally
                        {
                            BackupRules.Events.BackupChanged -= new BackupChangedHandler(x.OnBackupChanged);
                            // Released before it is closed: Mono keeps a named mutex that is still
                            // owned by a live (pool) thread, which would skip the next run on it.
                            mutex.ReleaseMutex();
                        }
                    }
                }
            };

        /// <summary>
        /// Continuous run, guarded by the same mutex name as the scheduled run.
        /// PerformContinuousBackup returns only after cancellation, so the mutex stays owned for
        /// the life of the backup.
        /// </summary>
        Action<BackupSourceToDestination> actionStartContinuousBackup = (x) =>
        {
            bool createdNew = false;
            using (Mutex mutex = new Mutex(true, x.MutexName, out createdNew))
            {
                if (createdNew)
                {
                    try
                    {
                        // The continuous path leaves ShadowCopyNowEvent as it is; it is still
                        // signaled from the constructor unless an earlier run consumed it.
                        x.StartedEvent.Set();
                        BackupRules.Events.BackupChanged += new BackupChangedHandler(x.OnBackupChanged);
                        x.PerformContinuousBackup();
                        SourceManifest.Commit(x.SourceSession.BasePath);
                        EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformContinuousBackup",
                            String.Format("Exited: {0} => {1} {2}", x.SourceSession.BasePath, x.DestinationSession.BasePath,
                            x.DestinationSession.FriendlyName));
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Singleton.LogError("BackupSourceToDestination.actionStartContinuousBackup",
                            String.Format("{0} - {1} => {2} {3}",
                                            ex.ToString(), x.SourceSession.BasePath, x.DestinationSession.BasePath, x.DestinationSession.FriendlyName));
                    }
                    finally
                    {
                        BackupRules.Events.BackupChanged -= new BackupChangedHandler(x.OnBackupChanged);
                        mutex.ReleaseMutex();
                    }
                }
            }
        };

        /// <summary>
        /// Opens both sessions, creates the signals and lists, looks up the manifest IDs and reads
        /// the journal's current identity and cursor. Nothing runs until Start is called.
        /// </summary>
        public BackupSourceToDestination(string source, string destination, bool isTrialPeriodBound)
        {
            SourceSession = SessionFactory.GetSession(source, RulesManifest.GetSessionConfigPath(new string[] { source }), null);
            DestinationSession = SessionFactory.GetSession(destination, RulesManifest.GetSessionConfigPath(new string[] { destination }), null);

            IsTrialPeriodBound = isTrialPeriodBound;

            CancelTokenSource = new CancellationTokenSource();
            ScanNewItemsEvent = new ManualResetEvent(false);
            // Both auto-reset events start signaled, so the first pass shadow-copies and retries
            // without waiting for the timer.
            ShadowCopyNowEvent = new AutoResetEvent(true);
            RetryNowEvent = new AutoResetEvent(true);
            CheckTimesEvent = new ManualResetEvent(false);
            StartedEvent = new ManualResetEvent(false);

            ProcessQueue = new Queue<WorkItem>();
            IncrementalPaths = new List<string>();
            FullScanPaths = new List<string>();
            ChangedScanPaths = new List<string>();

            Rules = new BackupRules();

            // The destination's ID is looked up in the source manifest, under the source base
            // path, so all destination rows live in the source's manifest.
            SourceID = SourceManifest.GetPathID(SourceSession.BasePath, SourceSession.BasePath);
            DestinationID = SourceManifest.GetPathID(SourceSession.BasePath, DestinationSession.BasePath);

            try
            {
                // The journal is opened only to read its ID and cursor. Any failure, such as a
                // source without a journal, leaves both strings empty and playback later falls
                // back to full scans.
                using (IJournal journal = SourceSession.CreateJournal())
                {
                    JournalID = journal.JournalID;
                    StartUSN = journal.Cursor;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true when newCategories holds a bit that currentCategories lacks. Example:
        /// current Documents, new Documents|Music gives ~current &amp; new = Music, which is
        /// non-zero, so the result is true. A folder whose saved flags miss a newly wanted category
        /// cannot be resumed from the journal and is scanned in full.
        /// </summary>
        static private bool CategoryAdded(Categories currentCategories, Categories newCategories)
        {
            return !(0 == (~currentCategories & newCategories));
        }

        private void OnBackupChanged(string source, string destination, bool continuous, bool enabled)
        {
            // Matching is by case-insensitive prefix, so an event for a parent source or
            // destination path also applies to this pairing.
            if (SourceSession.BasePath.StartsWith(source, StringComparison.InvariantCultureIgnoreCase) &&
                DestinationSession.BasePath.StartsWith(destination, StringComparison.InvariantCultureIgnoreCase))
            {
                if (!enabled)
                {
                    CancelTokenSource.Cancel();
                }
                else
                {
                    // Enabling or changing a pairing reloads rules before deciding whether to
                    // rescan or stop.
                    Rules.LoadRules();

                    if (continuous)
                    {
                        // A continuous pairing rescans through the wait loop instead of
                        // restarting.
                        ScanNewItemsEvent.Set();
                    }
                    else
                    {
                        // A change to a scheduled pairing stops a continuous run, whose loop would
                        // otherwise never end. A run started as scheduled keeps going.
                        if (!IsScheduled)
                        {
                            CancelTokenSource.Cancel();
                        }
                    }
                }
            }

        }

        /////////////////////////////////////////////////////////////////
        // IRules
        /////////////////////////////////////////////////////////////////

        public virtual bool IsHandled(string path)
        {
            // Reports whether a path is already covered, either by journal playback or by a queued
            // full scan. Both lists must stay sorted with the same comparer used here, or
            // BinarySearch can miss entries.
            lock (SyncRoot)
            {
                int index = IncrementalPaths.BinarySearch(path, StringComparer.CurrentCultureIgnoreCase);

                if (0 <= index)
                {
                    return true;
                }

                index = FullScanPaths.BinarySearch(path, StringComparer.CurrentCultureIgnoreCase);

                if (0 <= index)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the work for one pass. It reloads rules, gets the backup set, removes manifest
        /// rows for files and folders gone from the source, queues explicit files, then sorts each
        /// folder with saved journal data into journal-followed (IncrementalPaths) or fully scanned
        /// (FullScanPaths plus a queued work item). It can lower StartUSN and commits the manifest
        /// twice.
        /// </summary>
        private void InitializeWorkQueue()
        {
            // Clears old work under the lock, because change callbacks may read these lists at the
            // same time.
            lock (SyncRoot)
            {
                FullScanPaths.Clear();
                ProcessQueue.Clear();
                IncrementalPaths.Clear();
            }

            List<string> queuedPaths = null;
            List<string> backupPaths = null;
            List<string> queuedFiles = null;
            List<string> backupFiles = null;

            Rules.LoadRules();

            // Returns the category flags and four lists: queued and backup folders, queued and
            // backup files.
            Flags = Rules.GetBackupSet(SourceSession.BasePath, DestinationSession.BasePath, out queuedPaths, out queuedFiles, out backupPaths, out backupFiles);

            // Folders that changed since the last pass are added to this pass. They are cleared
            // under the lock, so changes that arrive later are kept for the next pass.
            lock (SyncRoot)
            {
                queuedPaths.AddRange(ChangedScanPaths);
                ChangedScanPaths.Clear();
            }

            // Union removes duplicates, so a file listed both as queued and as backed up is
            // checked once.
            var removedFiles = new List<string>(queuedFiles.Union(backupFiles));

            foreach (string filename in removedFiles)
            {
                try
                {
                    // Only files missing from the source are removed from the manifest, by the
                    // parts of their parent folder and their name. A failure on one entry is
                    // logged and the loop goes on.
                    if (!SourceSession.Exists(filename))
                    {
                        IFile file = SourceSession.Folder.File(filename);

                        string[] parts = SourceSession.Tokenize(file.Parent.FullName);

                        SourceManifest.DeleteFile(SourceSession.BasePath, parts, file.Name);
                    }
                }
                catch (Exception e)
                {
                    EventLogger.Singleton.LogError("BackupSourceToDestination.InitializeWorkQueue", String.Format("{0} - {1}", filename, e.ToString()));
                }
            }

            // Missing folders lose their manifest rows. Folders that still exist get default
            // journal data for this destination, so each of them has a row for the journal-data
            // query below to read.
            var removed = new List<string>(queuedPaths.Union(backupPaths));

            foreach (string path in removed)
            {
                try
                {
                    if (!SourceSession.Exists(path))
                    {
                        string[] parts = SourceSession.Tokenize(path);

                        SourceManifest.DeleteDirectory(SourceSession.BasePath, parts);
                    }
                    else
                    {
                        SourceManifest.SetDefaultJournalData(SourceSession.BasePath, SourceSession.Tokenize(path), DestinationID);
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("BackupSourceToDestination.InitializeWorkQueue", String.Format("{0} - {1}", path, ex.ToString()));
                }
            }

            // Commits the cleanup before the journal-data query below reads the manifest.
            SourceManifest.Commit(SourceSession.BasePath);

            if (null != queuedFiles)
            {
                lock (SyncRoot)
                {
                    foreach (string path in queuedFiles)
                    {
                        // explicit files are always added to incremental process
                        // because they are included paths 
                        try
                        {
                            // Explicit files become non-folder work items (fifth argument false)
                            // with the current flags and the shared cancellation token. A bad path
                            // is logged and skipped.
                            WorkItem workItem = new WorkItem(SourceSession.Folder.File(path), SourceSession.BasePath, DestinationSession.BasePath, Flags, false, CancelTokenSource.Token);
                            ProcessQueue.Enqueue(workItem);
                        }
                        catch (Exception e)
                        {
                            EventLogger.Singleton.LogError("BackupSourceToDestination.InitializeWorkQueue", String.Format("{0} - {1}", path, e.ToString()));
                        }
                    }
                }
            }

            // The journal is used here only to validate saved cursors. If it cannot be created,
            // saved cursors for the current journal are not checked for validity.
            IJournal journal = null;

            try
            {
                journal = SourceSession.CreateJournal();
            }
            catch 
            {
            }

            try
            {
                // Each row holds the path ID, the saved category flags, the journal ID, the start
                // cursor and a reset flag, in columns 0 to 4.
                using (DataTable table = SourceManifest.GetJournalData(SourceSession.BasePath, DestinationID))
                {
                    using (IDataReader reader = table.CreateDataReader())
                    {
                        Int64 pathID;
                        string path;

                        while (reader.Read())
                        {
                            pathID = reader.GetInt64(0);
                            // Rows whose path can no longer be resolved are skipped.
                            path = SourceManifest.GetJournalPath(SourceSession.BasePath, pathID);

                            if (!string.IsNullOrEmpty(path))
                            {
                                try
                                {
                                    if (SourceSession.Exists(path))
                                    {
                                        var attributes = SourceSession.GetAttributes(path);

                                        // Only folders still included by the rules are resumed or
                                        // rescanned. Excluded folders are left out of this pass.
                                        switch (MatchBackup(path, string.Empty, attributes, DestinationSession.BasePath))
                                        {
                                            case Result.IncludedImplicit:
                                            case Result.IncludedExplicit:
                                                {
                                                    Categories flags = (Categories)reader.GetInt32(1);
                                                    string journalID = reader.GetString(2);
                                                    string startUSN = reader.GetString(3);
                                                    bool resetUSN = reader.GetBoolean(4);

                                                    // A set reset flag discards the saved cursor and
                                                    // forces a full scan of the folder.
                                                    if (resetUSN)
                                                        startUSN = string.Empty;

                                                    if (!string.IsNullOrEmpty(journalID))
                                                    {
                                                        if (!string.IsNullOrEmpty(startUSN))
                                                        {
                                                            // A cursor from the current journal is dropped when
                                                            // the journal rejects it. It then falls through to a
                                                            // full scan.
                                                            if (string.Compare(journalID, JournalID) == 0)
                                                            {
                                                                if (null != journal)
                                                                {
                                                                    if (!journal.IsValidCursor(startUSN)) // USN Records from previous journal are not valid, use beginning
                                                                        startUSN = string.Empty;
                                                                }
                                                            }
                                                        }

                                                        // A folder is resumed from the journal only when it
                                                        // has a saved journal ID and a cursor, the journal
                                                        // ID equals the current JournalID, and no category
                                                        // was added. Any other case reaches the full-scan
                                                        // code below.
                                                        if (!string.IsNullOrEmpty(startUSN))
                                                        {
                                                            if (string.Compare(journalID, JournalID) == 0)
                                                            {
                                                                if (!CategoryAdded(flags, Flags))
                                                                {
                                                                    lock (SyncRoot)
                                                                    {
                                                                        long i64StartUSN = 0;

                                                                        // When StartUSN is not a number, for example empty
                                                                        // because the journal could not be read, the saved
                                                                        // cursor alone becomes the start.
                                                                        if (!long.TryParse(StartUSN, out i64StartUSN))
                                                                        {
                                                                            long.TryParse(startUSN, out i64StartUSN);
                                                                        }

                                                                        long i64JournalStartUSN = 0;

                                                                        long.TryParse(startUSN, out i64JournalStartUSN);

                                                                        // The lower cursor is kept, so playback starts early
                                                                        // enough for every folder. For example, with
                                                                        // StartUSN 500 and a stored value of 300, the
                                                                        // result is 300.
                                                                        i64StartUSN = Math.Min(i64StartUSN, i64JournalStartUSN);

                                                                        StartUSN = i64StartUSN.ToString();

                                                                        // The path is inserted at the complement of the
                                                                        // failed search, which keeps IncrementalPaths
                                                                        // sorted.
                                                                        int index = IncrementalPaths.BinarySearch(path, StringComparer.CurrentCultureIgnoreCase);

                                                                        if (0 > index)
                                                                        {
                                                                            IncrementalPaths.Insert(~index, path);
                                                                        }
                                                                    }

                                                                    // Leaves the switch, so the folder is not also
                                                                    // queued for a full scan.
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // Full-scan case: the folder is recorded once in
                                                    // FullScanPaths and queued as a folder work item
                                                    // (fifth argument true).
                                                    lock (SyncRoot)
                                                    {
                                                        int index = FullScanPaths.BinarySearch(path, StringComparer.CurrentCultureIgnoreCase);

                                                        if (0 > index)
                                                        {
                                                            FullScanPaths.Insert(~index, path);
                                                        }

                                                        WorkItem workItem = new WorkItem(SourceSession.Folder.Folder(path), SourceSession.BasePath, DestinationSession.BasePath, Flags, true, CancelTokenSource.Token);

                                                        ProcessQueue.Enqueue(workItem);
                                                    }
                                                }

                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // A folder that no longer exists has its journal data
                                        // cleared (no categories, empty ID and cursor), so it is
                                        // never resumed again.
                                        SourceManifest.SetJournalData(SourceSession.BasePath, SourceSession.Tokenize(path), DestinationID, Categories.None, string.Empty, string.Empty);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one folder is logged and the remaining rows are
                                    // still read.
                                    EventLogger.Singleton.LogError("BackupSourceToDestination.InitializeWorkQueue", String.Format("{0} - {1}", path, ex.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (null != journal)
                {
                    IDisposable disposable = journal as IDisposable;

                    try
                    {
                    }
                    finally
                    {
                        if (null != disposable)
                            disposable.Dispose();
                    }
                }
            }

            // Commits the journal-data changes made while reading the rows.
            SourceManifest.Commit(SourceSession.BasePath);
        }

        //////////////////////////////////////////////////////////////////////////////////////////
        // Main Worker
        //////////////////////////////////////////////////////////////////////////////////////////
        private bool TimeElapsedSinceLastFullScan()
        {
            // The registry time is a UTC file time. When no value is stored, LastFullScanTime
            // returns 20 days ago, so the first check is overdue. Example: the last scan was 30
            // hours ago and the interval is 24, so the result is true.
            DateTime start = DateTime.FromFileTimeUtc((long)LastFullScanTime);

            TimeSpan span = DateTime.UtcNow.Subtract(start);

            return span.TotalHours >= FullScanTimeInHours;
        }

        /// <summary>
        /// Runs on each timer tick. It resets the tick signal and sets the shadow-copy and retry
        /// signals once their intervals have passed. Exceptions are only logged, so the wait loop
        /// keeps running.
        /// </summary>
        private void CheckTimes()
        {
            try
            {
                CheckTimesEvent.Reset();

                // Example: with ShadowCopyTimeInHours 2 and the last shadow copy 3 hours ago, the
                // span is 3 ≥ 2 and a shadow-copy pass is requested.
                DateTime start = DateTime.FromFileTimeUtc((long)LastShadowCopyTime);

                TimeSpan spanShadowCopy = DateTime.UtcNow.Subtract(start);

                if (spanShadowCopy.TotalHours >= ShadowCopyTimeInHours)
                {
                    ShadowCopyNowEvent.Set();
                }

                // LastRetryTime lives only in memory and starts at construction, so the interval
                // counts from object creation until the first retry pass.
                start = DateTime.FromFileTimeUtc(LastRetryTime);

                TimeSpan spanRetry = DateTime.UtcNow.Subtract(start);

                if (spanRetry.TotalMinutes >= RetryTimeInMinutes)
                {
                    RetryNowEvent.Set();
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.CheckTimes", ex.ToString());
            }
        }

        /// <summary>
        /// Pauses the caller when CPU load is high. Example: on 4 processors a reading of 300 gives
        /// 75; above a threshold of 50 the thread sleeps ThrottleSleepTimeInMSecs. The sleep waits
        /// on the cancellation handle, so cancelling ends it early. Any error is ignored and no
        /// pause happens.
        /// </summary>
        private void CheckThrottle()
        {
            try
            {
                if (null != BackupManager.CPUUsage)
                {
                    double cpuUsage = BackupManager.CPUUsage.NextValue() / Environment.ProcessorCount;

                    if (cpuUsage > BackupManager.CPUThreshold)
                    {
                        CancelTokenSource.Token.WaitHandle.WaitOne(BackupManager.ThrottleSleepTimeInMSecs);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles one change, either a file (file non-empty) or a folder (file empty). Deletions
        /// and old rename names remove manifest rows. Files go through FileBackup, whose errors are
        /// sorted into "record and continue" or "stop the whole pairing". Folder changes are
        /// matched against the rules and either queued for a rescan or dropped. The vss folder is
        /// passed on to FileBackup for shadow-copy passes.
        /// </summary>
        private void ProcessEntry(string path, string file, ChangeReasons reason, IFolder vss = null)
        {
            // An expired trial disables the pairing in the rules manifest and cancels, so no
            // further entries are processed.
            if (IsTrialPeriodBound)
            {
                if (BackupManager.IsTrialExpired)
                {
                    EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessEntry", String.Format("Trial period has expired for {0}", DestinationSession.BasePath));

                    RulesManifest.DisableBackup(new string[] { SourceSession.BasePath }, new string[] { DestinationSession.BasePath });

                    CancelTokenSource.Cancel();

                    return;
                }
            }

            // Throttling runs before every entry, so long queues slow down under CPU load.
            CheckThrottle();

            // The folder path always ends with a separator before it is tokenized, combined with a
            // file name or removed from IncrementalPaths.
            if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                path += System.IO.Path.DirectorySeparatorChar;
            }

            // A rename's old name is handled like a deletion; the new name reaches the folder
            // branch below as a separate change.
            if (reason.FileDelete() || reason.RenameOldName())
            {
                string[] parts = SourceSession.Tokenize(path);

                if (!string.IsNullOrWhiteSpace(file))
                {
                    SourceManifest.DeleteFile(SourceSession.BasePath, parts, file);
                }
                else
                {
                    // A deleted folder stops being followed through the journal, its manifest rows
                    // are removed and its journal data is cleared, and the result is committed at
                    // once.
                    lock (SyncRoot)
                    {
                        IncrementalPaths.Remove(path);
                    }

                    SourceManifest.DeleteDirectory(SourceSession.BasePath, parts);
                    SourceManifest.SetJournalData(SourceSession.BasePath, SourceSession.Tokenize(path), DestinationID, Categories.None, string.Empty, string.Empty);

                    SourceManifest.Commit(SourceSession.BasePath);
                }
            }
            else
            {
                bool doFullStop = false;

                // A file entry is copied. Any error is turned into a typed exception and handled
                // by the catch clauses that follow.
                if (!string.IsNullOrWhiteSpace(file))
                {
                    try
                    {
                        try
                        {
                            FileBackup(path, file, vss);
                        }
                        catch (Exception ex)
                        {
                            // An error while a source or destination root is unreachable is
                            // reported as DriveNotFoundException, which stops the pairing.
                            if (!CheckExists(SourceSession.Folder))
                            {
                                throw (new DriveNotFoundException());
                            }

                            if (!CheckExists(DestinationSession.Folder))
                            {
                                throw (new DriveNotFoundException());
                            }

                            // The innermost exception carries the WebException or the Win32
                            // HRESULT checked below.
                            while (ex.InnerException != null)
                            {
                                ex = ex.InnerException;
                            }

                            WebException webException = ex as WebException;

                            if (null != webException)
                            {
                                HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;

                                if (null != httpWebResponse)
                                {
                                    // The HTTP status code becomes the code part of the HRESULT;
                                    // status 507 stops the pairing as a full destination.
                                    UInt32 hr = (UInt32)httpWebResponse.StatusCode;

                                    // HTTP 507 Insufficient Storage
                                    if (507 == hr)
                                    {
                                        throw (new DriveFullException());
                                    }

                                    // FACILITY_HTTP
                                    int hResult = Macros.MAKE_HRESULT(1, 4, hr);

                                    // Any other HTTP status is recorded as this file's error and
                                    // the run goes on.
                                    SetFileErrorForDestination(path, file, hResult);

                                    EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessEntry", String.Format("path={0}, file={1} - {2}", path, file, ex.ToString()));
                                }
                                else
                                {
                                    // A WebException without an HTTP response is recorded from the
                                    // exception's own HRESULT.
                                    SetFileErrorForDestination(path, file, ex);
                                }
                            }
                            else
                            {
                                // ERROR_DISK_FULL
                                if (Macros.MAKE_HRESULT(Macros.SEVERITY_ERROR, Macros.FACILITY_WIN32, Macros.ERROR_DISK_FULL) == Marshal.GetHRForException(ex))
                                {
                                    throw (new DriveFullException());
                                }

                                // ERROR_HANDLE_DISK_FULL
                                if (Macros.MAKE_HRESULT(Macros.SEVERITY_ERROR, Macros.FACILITY_WIN32, Macros.ERROR_HANDLE_DISK_FULL) == Marshal.GetHRForException(ex))
                                {
                                    throw (new DriveFullException());
                                }

                                // Other errors are rethrown as the innermost exception and sorted
                                // by the catch clauses below.
                                throw (ex);
                            }
                        }
                    }
                    catch (BackupStoreNotFoundException ex)
                    {
                        // The store folder vanished. When the destination root is still present,
                        // the pairing is disabled and its per-file records are dropped, so a new
                        // store starts clean.
                        doFullStop = true;

                        try
                        {
                            if (DestinationSession.Folder.Exists)
                            {
                                RulesManifest.DisableBackup(new string[] { SourceSession.BasePath }, new string[] { DestinationSession.BasePath });

                                SourceManifest.TryDeleteFileInfoForDestination(SourceSession.BasePath, DestinationID);
                            }
                        }
                        catch (Exception e)
                        {
                            EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessEntry", String.Format("path={0}, file={1} - {2}", path, file, e.ToString()));
                        }

                        EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessEntry", String.Format("path={0}, file={1} - {2}", path, file, ex.ToString()));
                    }
                    catch (DriveFullException ex)
                    {
                        // A full destination raises the notification, disables the pairing, marks
                        // the destination full in the manifest and records the file error.
                        doFullStop = true;

                        BackupManager.OnDestinationFull(SourceSession.FriendlyName, DestinationSession.FriendlyName);

                        RulesManifest.DisableBackup(new string[] { SourceSession.BasePath }, new string[] { DestinationSession.BasePath });

                        SourceManifest.TrySetDiskFullForDestination(SourceSession.BasePath, DestinationID);

                        SetFileErrorForDestination(path, file, ex);
                    }
                    catch (DriveNotFoundException ex)
                    {
                        // A missing drive stops the pairing after the file error is recorded.
                        doFullStop = true;

                        SetFileErrorForDestination(path, file, ex);
                    }
                    catch (FileNotFoundException ex)
                    {
                        // A vanished file stops the run only when a root is also unreachable;
                        // otherwise only the error is recorded.
                        doFullStop = CheckIfNeedToStop();

                        SetFileErrorForDestination(path, file, ex);
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        doFullStop = CheckIfNeedToStop();

                        SetFileErrorForDestination(path, file, ex);

                        // When the source folder itself is gone, its manifest rows are removed.
                        // Errors here are ignored.
                        try
                        {
                            IFolder folder = SourceSession.Folder.Folder(path);

                            if (!folder.Exists)
                            {
                                string[] parts = SourceSession.Tokenize(path);

                                SourceManifest.TryDeleteDirectory(SourceSession.BasePath, parts);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch (IOException ex)
                    {
                        // I/O, SQLite and all other errors are recorded against the file and do
                        // not stop the run.
                        SetFileErrorForDestination(path, file, ex);
                    }
                    catch (SQLiteException ex)
                    {
                        SetFileErrorForDestination(path, file, ex);
                    }
                    catch (Exception ex)
                    {
                        SetFileErrorForDestination(path, file, ex);
                    }
                }
                else
                {
                    // Folder change: the folder's current rules decide whether it is rescanned or
                    // forgotten.
                    IFolder folder = SourceSession.Folder.Folder(path);

                    switch (MatchBackup(folder.TransportPath, String.Empty, folder.Attributes, DestinationSession.BasePath))
                    {
                        case Result.IncludedExplicit:
                        case Result.IncludedImplicit:
                            // Only attribute changes and new rename names queue a rescan; other
                            // folder reasons are ignored. ChangedScanPaths is picked up by the
                            // next InitializeWorkQueue once ScanNewItemsEvent wakes the wait loop.
                            if (reason.BasicInfoChange() || reason.RenameNewName())
                            {
                                lock (SyncRoot)
                                {
                                    // The path is inserted only when the search misses, which
                                    // keeps the list sorted and free of duplicates.
                                    int index = ChangedScanPaths.BinarySearch(path);

                                    if (0 > index)
                                    {
                                        ChangedScanPaths.Insert(~index, path);
                                    }

                                    ScanNewItemsEvent.Set();
                                }
                            }
                            break;
                        case Result.ExcludedImplicit:
                        case Result.ExcludedExplicit:
                            // A folder that is now excluded is removed from journal following, and
                            // its manifest rows and journal data are cleared.
                            try
                            {
                                lock (SyncRoot)
                                {
                                    IncrementalPaths.Remove(path);
                                }

                                string[] parts = SourceSession.Tokenize(path);

                                SourceManifest.DeleteDirectory(SourceSession.BasePath, parts);
                                SourceManifest.SetJournalData(SourceSession.BasePath, SourceSession.Tokenize(path), DestinationID, Categories.None, string.Empty, string.Empty);

                                SourceManifest.Commit(SourceSession.BasePath);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessEntry", String.Format("{0}: {1}", path, ex.ToString()));
                            }

                            break;
                    }
                }

                // On a full stop the destination-not-found notice is raised only when the
                // destination root is really unreachable. Cancellation then ends all loops.
                if (doFullStop)
                {
                    if (!CheckExists(DestinationSession.Folder))
                    {
                        BackupManager.OnDestinationNotFound(DestinationSession.FriendlyName);
                    }

                    CancelTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Returns true when either the source or the destination root is unreachable. CheckExists
        /// treats an exception as "missing".
        /// </summary>
        private bool CheckIfNeedToStop()
        {
            bool doFullStop = false;

            if (!CheckExists(SourceSession.Folder))
            {
                doFullStop = true;
            }

            if (!CheckExists(DestinationSession.Folder))
            {
                doFullStop = true;
            }

            return doFullStop;
        }

        /// <summary>
        /// Logs the exception, then records the HRESULT that Marshal.GetHRForException gives for
        /// it.
        /// </summary>
        private void SetFileErrorForDestination(string path, string file, Exception ex)
        {
            EventLogger.Singleton.LogError("BackupSourceToDestination.SetFileErrorForDestination", String.Format("path={0}, file={1} - {2}", path, file, ex.ToString()));

            int hr = Marshal.GetHRForException(ex);

            SetFileErrorForDestination(path, file, hr);
        }

        /// <summary>
        /// Records an error code and the current size for one file in the manifest. The size is
        /// read again because the file may have changed or vanished during the copy. If reading it
        /// fails, the size 0 is recorded.
        /// </summary>
        private void SetFileErrorForDestination(string path, string file, int hr)
        {
            // try to get the file again, in case the file was deleted or moved while backing up
            IFile item = SourceSession.Folder.Folder(path).File(file);

            long size = 0;

            try
            {
                size = (long)item.Size;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.SetFileErrorForDestination", ex.Message);
            }

            EventLogger.Singleton.LogError("BackupSourceToDestination.SetFileErrorForDestination", String.Format("{0}: {1}{2} ({3})", hr.ToString(), path, file, size));

            // The error is recorded per destination and is later read back by RetryErrors through
            // GetErrorFileReader.
            SourceManifest.TrySetFileErrorForDestination(SourceSession.BasePath, DestinationID, SourceSession.Tokenize(path), file, size, hr);
        }

        /// <summary>
        /// Writes a dictionary as UTF-8 text into a file, overwriting any existing copy, and leaves
        /// it Hidden. Attributes are set to Normal first, because the file is left Hidden after
        /// every write. Errors are logged and not rethrown.
        /// </summary>
        private void WriteMetaData(IFile file, SerializableDictionary dictionary)
        {
            try
            {
                if (file.Exists)
                {
                    file.Attributes = ItemAttributes.Normal;
                }

                byte[] byteArray = Encoding.UTF8.GetBytes(dictionary.ToString());

                MemoryStream stream = new MemoryStream(byteArray);
                dotNetStream wrapperStream = new dotNetStream(stream);

                // The memory stream is wrapped in dotNetStream, the stream type file.Copy takes;
                // the second argument allows overwriting.
                file.Copy(wrapperStream, true);

                file.Attributes = ItemAttributes.Hidden;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.WriteMetaData", String.Format("{0} - {1}", file.FullName, ex.ToString()));
            }
        }

        /// <summary>
        /// Orders version files by last write time. RemoveExcessiveVersions uses it to keep the
        /// newest ones.
        /// </summary>
        private static readonly Func<IItem, DateTime> UtcSelector = info => info.LastWriteTimeUTC;

        /// <summary>
        /// Writes the machine metadata out to the current destination.
        /// Failures are logged but no further action is taken.
        /// </summary>
        private void WriteMetaData()
        {
            // Needs DestinationMachine and DestinationStore, so it can run only after Start has
            // set them.
            try
            {
                var destinationMetaDataFile = DestinationMachine.File(".com.wdc.metadata.xml");

                // The machine file is written only when it is absent, so its content never changes
                // afterwards.
                if (!destinationMetaDataFile.Exists)
                {
                    // only write machinename to file once.
                    var sd = new SerializableDictionary
                    {
                        { "machine", SourceSession.StorageInfo.MachineName },
                    };

                    WriteMetaData(destinationMetaDataFile, sd);
                }

                // now write out any data we have for the specific destination that we are writing to
                if (DestinationStore.Exists)
                {
                    // write a unique temp file out, then move it.
                    var tempDest = DestinationStore.File(".com.wdc.metadata.xml" + Guid.NewGuid());

                    try
                    {
                        // The counts come from the source manifest for this source and destination
                        // pair and reflect the latest statistics.
                        var backup = SourceManifest.GetBackupCounts(SourceSession.BasePath, DestinationSession.BasePath);

                        var dictionary = new SerializableDictionary
                        {
                            { "partition", string.IsNullOrEmpty(SourceSession.FriendlyName) ? string.Empty : SourceSession.FriendlyName },
                            { "volume", SourceSession.BasePath },
                            { "files", backup.Files },
                            { "bytes", backup.Bytes },
                            { "total", backup.Bytes }
                        };

                        // The data is written under a unique temporary name first, then moved over
                        // the final name with overwrite.
                        WriteMetaData(tempDest, dictionary);

                        destinationMetaDataFile = DestinationStore.File(".com.wdc.metadata.xml");

                        tempDest.Move(destinationMetaDataFile.FullName, true);
                    }
                    finally
                    {
                        // Removes the temporary file when the write or move failed, so no stray
                        // temporary copies remain.
                        if (tempDest.Exists)
                        {
                            tempDest.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.WriteMetaData", ex.ToString());
            }
        }

        /// <summary>
        /// Adapts an item notification to ProcessEntry. A folder passes its own path; a file passes
        /// its parent's path and its name. An item without a parent is passed as a folder.
        /// Exceptions are swallowed, so one bad item never stops the caller's enumeration.
        /// </summary>
        private void OnChangeNotification(IItem item, ChangeReasons reason)
        {
            try
            {
                if (item is IFolder)
                {
                    ProcessEntry(item.TransportPath, string.Empty, reason);
                }
                else
                {
                    ProcessEntry(item.Parent != null ? item.Parent.TransportPath : item.TransportPath, item.Parent != null ? item.Name : string.Empty, reason);
                }
            }
            catch
            {
            }
        }

        /////////////////////////////////////////////////////////////////
        // Properties shared between PerformFullScan and WaitForStop
        /////////////////////////////////////////////////////////////////
        private double? _fullScanTimeInHours = null;

        /// <summary>
        /// Read once from the "FullScanTime" app setting and cached. A missing or non-numeric value
        /// gives 24 hours, and any value is raised to at least 0.5. Example: "0.1" becomes 0.5.
        /// </summary>
        private double FullScanTimeInHours
        {
            get
            {
                if (!_fullScanTimeInHours.HasValue)
                {
                    try
                    {
                        double fullScanTime = 0;

                        if (!double.TryParse(System.Configuration.ConfigurationManager.AppSettings["FullScanTime"], out fullScanTime))
                        {
                            _fullScanTimeInHours = 24.0;
                        }
                        else
                        {
                            _fullScanTimeInHours = fullScanTime;
                        }
                    }
                    catch
                    {
                        _fullScanTimeInHours = 24.0;
                    }

                    _fullScanTimeInHours = Math.Max(0.5, _fullScanTimeInHours.Value);
                }

                return _fullScanTimeInHours.Value;
            }
        }

        private UInt64 LastFullScanTime
        {
            get
            {
                // Stored under HKLM in a subkey; CreateSubKey opens it or creates it when it does
                // not exist.
                string registryKey = System.IO.Path.Combine(RegistrySettings.RegistryAppPath, "LastFullScanTime\\");

                using (Microsoft.Win32.RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryKey))
                {
                    // The default of 20 days ago makes a first check count as overdue for any
                    // interval up to 480 hours.
                    DateTime defaultTime = DateTime.Now.Subtract(new TimeSpan(20, 0, 0, 0));

                    UInt64 defaultValue = (UInt64)defaultTime.ToFileTimeUtc();

                    // Each pairing has its own value, named source base path + "+" + destination
                    // base path.
                    string name = string.Format("{0}+{1}", SourceSession.BasePath, DestinationSession.BasePath);

                    UInt64 fileTime = Convert.ToUInt64(rootKey.GetValue(name, defaultValue));

                    return fileTime;
                }
            }

            set
            {
                string registryKey = System.IO.Path.Combine(RegistrySettings.RegistryAppPath, "LastFullScanTime\\");

                using (Microsoft.Win32.RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryKey))
                {
                    string name = string.Format("{0}+{1}", SourceSession.BasePath, DestinationSession.BasePath);

                    // Written as a QWord, so the getter reads it back through Convert.ToUInt64.
                    rootKey.SetValue(name, value, Microsoft.Win32.RegistryValueKind.QWord);
                }
            }
        }

        /// <summary>
        /// Drains ProcessQueue one work item at a time. Each existing item is processed with this
        /// object as its rule source, and its change notifications are routed to ProcessEntry. Each
        /// included folder then gets journal data with the current JournalID and StartUSN, so the
        /// next pass can follow it through the journal. Afterwards it checks for missing files,
        /// shadow-copies, writes metadata and stores the scan time. Returns false if any work item
        /// threw.
        /// </summary>
        private bool PerformFullScan()
        {
            bool completedSuccessfully = true;

            EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformFullScan", String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            try
            {
                bool doFullStop = false;

                try
                {
                    BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                    WorkItem workItem = null;

                    do
                    {
                        workItem = null;

                        // Only the dequeue is under the lock. Processing runs outside it, so
                        // callbacks can take the lock while an item is being processed.
                        lock (SyncRoot)
                        {
                            if (0 < ProcessQueue.Count)
                            {
                                try
                                {
                                    workItem = ProcessQueue.Dequeue();
                                }
                                catch (Exception ex)
                                {
                                    EventLogger.Singleton.LogError("BackupSourceToDestination.PerformFullScan",
                                            String.Format("Source={0}, Destination={1} - {2}", workItem.Source, workItem.Destination, ex.ToString()));
                                }
                            }
                        }

                        if (null != workItem)
                        {
                            try
                            {
                                if (workItem.Item.Exists)
                                {
                                    // Subscribed only while this item is processed; the handler is
                                    // removed in finally, so repeated runs do not stack handlers.
                                    workItem.OnChangeNotification += new ChangeNotificationHandler(OnChangeNotification);

                                    try
                                    {
                                        // Process returns true when the pairing must stop. The
                                        // loop then ends after this item.
                                        doFullStop = workItem.Process(this);

                                        IFolder folder = workItem.Item as IFolder;

                                        if ((null != folder) && folder.Exists)
                                        {
                                            if (!doFullStop)
                                            {
                                                switch (MatchBackup(folder.TransportPath, String.Empty, folder.Attributes, DestinationSession.BasePath))
                                                {
                                                    case Result.IncludedImplicit:
                                                    case Result.IncludedExplicit:
                                                        {
                                                            // Saving the current JournalID and StartUSN for a
                                                            // folder that finished cleanly lets
                                                            // InitializeWorkQueue resume it from the journal
                                                            // next time, instead of scanning it again.
                                                            SourceManifest.SetJournalData(workItem.Source, SourceSession.Tokenize(folder.TransportPath), DestinationID, workItem.Flags, JournalID, StartUSN);
                                                            SourceManifest.Commit(SourceSession.BasePath);
                                                        }

                                                        break;
                                                }
                                            }

                                            // The finished folder is marked as journal-followed,
                                            // even after a stop, so IsHandled reports it and the
                                            // next playback writes its cursor.
                                            lock (SyncRoot)
                                            {
                                                int index = IncrementalPaths.BinarySearch(folder.TransportPath, StringComparer.CurrentCultureIgnoreCase);

                                                if (0 > index)
                                                {
                                                    IncrementalPaths.Insert(~index, folder.TransportPath);
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        workItem.OnChangeNotification -= new ChangeNotificationHandler(OnChangeNotification);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing item is logged and the loop continues with the next
                                // one, but the pass is reported as incomplete.
                                completedSuccessfully = false;

                                EventLogger.Singleton.LogError("BackupSourceToDestination.PerformFullScan",
                                                    String.Format("Source={0}, Destination={1} - {2}", workItem.Source, workItem.Destination, ex.ToString()));
                            }
                        }
                    } while (null != workItem && !doFullStop);

                    // Catches files the manifest lists as not yet backed up for this destination
                    // in each selected category.
                    CheckForMissingFiles();
                }
                finally
                {
                    // Always clears the active indicator that was set at the start, even when the
                    // loop throws.
                    BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
                }

                if (doFullStop)
                {
                    CancelTokenSource.Cancel();
                }

                // WaitOne(0) consumes the auto-reset signal. When it was signaled, the argument is
                // false and the whole shadow-copy queue is processed and timed. When it was not,
                // only the initial subset is processed.
                ShadowCopyFiles(!ShadowCopyNowEvent.WaitOne(0));

                WriteMetaData();

                // The scan time is stored even when some items failed, so the next timed full scan
                // waits the full interval.
                LastFullScanTime = (UInt64)DateTime.Now.ToFileTimeUtc();

                // The tallied mark is written only when the pass was neither stopped nor
                // cancelled.
                if (!doFullStop && !CancelTokenSource.Token.WaitHandle.WaitOne(0))
                {
                    SourceManifest.SetTallied(SourceSession.BasePath, DestinationSession.BasePath, (UInt32)Flags);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.PerformFullScan", ex.ToString());
            }

            return completedSuccessfully;
        }

        /// <summary>
        /// Plays back journal changes from cursor, or from StartUSN when cursor is empty, and
        /// routes them to ProcessEntry. Consecutive notifications for the same item are merged into
        /// one call. When playback ended without cancellation or a rescan request, each followed
        /// folder's journal data gets the new journal ID and cursor, and StartUSN is advanced. It
        /// then checks for missing files and rewrites metadata.
        /// </summary>
        private void ProcessJournalChanges(IJournal journal, string cursor = null)
        {
            try
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                List<string> paths = null;

                lock (SyncRoot)
                {
                    // A snapshot of the followed folders is taken before playback, because
                    // ProcessEntry may remove entries from the live list.
                    paths = new List<string>(IncrementalPaths);
                }

                // State of the merging callback: the item being collected and the OR of its
                // reasons.
                IItem lastItem = null;
                ChangeReasons combinedReasons = 0;

                // Merges runs of notifications that share a FullName and flushes them when the
                // name changes or a Close or FileDelete reason arrives. Example: A(write),
                // A(write), B(write) sends A once with the merged reasons when B arrives; B is
                // sent after playback ends. Exceptions are logged so playback continues.
                ChangeNotificationHandler changeNotification = delegate(IItem item, ChangeReasons reason)
                {
                    try
                    {
                        if (null == lastItem)
                        {
                            lastItem = item;
                            combinedReasons = reason;
                        }

                        if (null != lastItem && null != item)
                        {
                            if (0 == string.Compare(lastItem.FullName, item.FullName))
                            {
                                lastItem = item;
                                combinedReasons |= reason;
                            }
                        }

                        if (null != lastItem && null != item)
                        {
                            if (0 != string.Compare(lastItem.FullName, item.FullName) || reason.Close() || reason.FileDelete())
                            {
                                try
                                {
                                    OnChangeNotification(lastItem, combinedReasons);
                                }
                                finally
                                {
                                    lastItem = item;
                                    combinedReasons = reason;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Singleton.LogError("BackupSourceToDestination.ProcessJournalChanges.changeNotification", ex.ToString());
                    }
                };

                // An empty or null cursor argument means "start from StartUSN".
                journal.Cursor = (string.IsNullOrEmpty(cursor)) ? StartUSN : cursor;

                // Blocks until the journal has been read to its current end or the token is
                // cancelled.
                journal.NotifyChanges(changeNotification, CancelTokenSource.Token);

                // Flushes the last collected item, which never saw a following notification.
                if (null != lastItem)
                {
                    OnChangeNotification(lastItem, combinedReasons);
                }

                // Cursors are saved only after a complete, uncancelled playback with no rescan
                // pending. Otherwise the next pass replays from the old position and misses
                // nothing.
                if (!CancelTokenSource.Token.WaitHandle.WaitOne(0) && !ScanNewItemsEvent.WaitOne(0))
                {
                    foreach (string path in paths)
                    {
                        try
                        {
                            if (SourceSession.Exists(path))
                            {
                                var attributes = SourceSession.GetAttributes(path);

                                switch (MatchBackup(path, string.Empty, attributes, DestinationSession.BasePath))
                                {
                                    case Result.IncludedImplicit:
                                    case Result.IncludedExplicit:
                                        {
                                            // Only folders that are still included and still exist
                                            // get the new cursor; errors for one path are ignored.
                                            SourceManifest.SetJournalData(SourceSession.BasePath, SourceSession.Tokenize(path), DestinationID, Flags, journal.JournalID, journal.Cursor);
                                        }
                                        break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    SourceManifest.Commit(SourceSession.BasePath);

                    // JournalID and StartUSN change together under the lock, so a reader never
                    // sees a new ID with an old cursor.
                    lock (SyncRoot)
                    {
                        JournalID = journal.JournalID;
                        StartUSN = journal.Cursor;
                    }
                }

                CheckForMissingFiles();

                WriteMetaData();
            }
            finally
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
            }
        }

        /// <summary>
        /// Set on entry to PerformIncrementalBackup. The continuous wait loop passes false, so its
        /// rescans count as not scheduled.
        /// </summary>
        internal bool IsScheduled
        {
            get;
            set;
        }

        /// <summary>
        /// One incremental pass. It rebuilds the work queue, optionally retries errors, replays the
        /// journal from StartUSN, rebuilds the queue again if a rescan was requested meanwhile,
        /// drains the queue, and then replays once more from the cursor reached after the first
        /// playback when a rescan is still pending. An unavailable source only logs. Exceptions are
        /// logged and the active indicator is always cleared.
        /// </summary>
        private void PerformIncrementalBackup(bool VerifyDestination, bool isScheduled = false)
        {
            IsScheduled = isScheduled;

            EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformIncrementalBackup", String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            try
            {
                try
                {
                    BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                    string cursor = string.Empty;

                    // The source base path is checked through the session, so an offline source
                    // skips the whole pass.
                    if (!SourceSession.Exists(SourceSession.BasePath))
                    {
                        EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformIncrementalBackup", String.Format("Source is unavailable - {0}", SourceSession.BasePath));
                    }
                    else
                    {
                        if (VerifyDestination)
                        {
                            // Called only when the caller asks for verification.
                            VerifyBackup();
                        }

                        InitializeWorkQueue();

                        // WaitOne(0) consumes the retry signal, so retries run at most once per
                        // signal.
                        if (RetryNowEvent.WaitOne(0))
                        {
                            RetryErrors();
                        }

                        try
                        {
                            BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                            using (IJournal journal = SourceSession.CreateJournal())
                            {
                                // Playback starts from StartUSN as InitializeWorkQueue left it,
                                // possibly lowered to the oldest saved folder cursor.
                                journal.Cursor = StartUSN;

                                // When playback cannot be initialized, cursor stays empty and the
                                // queued full scans still run.
                                if (journal.InitializeForPlayback())
                                {
                                    ProcessJournalChanges(journal);

                                    // This cursor marks where changes made during the following
                                    // full scan begin.
                                    cursor = journal.Cursor;
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
                        }

                        // A rescan requested during playback rebuilds the queue, so
                        // ChangedScanPaths is included in this pass.
                        if (ScanNewItemsEvent.WaitOne(0))
                        {
                            InitializeWorkQueue();
                        }

                        bool completedSuccessfully = PerformFullScan();

                        // The second playback runs only when the full scan succeeded, a rescan is
                        // still requested and nothing was cancelled. An empty cursor here falls
                        // back to StartUSN inside ProcessJournalChanges.
                        if (completedSuccessfully && ScanNewItemsEvent.WaitOne(0))
                        {
                            if (!CancelTokenSource.Token.WaitHandle.WaitOne(0))
                            {
                                // The reset comes before playback, so a request made during it
                                // survives for the wait loop.
                                ScanNewItemsEvent.Reset();

                                try
                                {
                                    BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                                    using (IJournal journal = SourceSession.CreateJournal())
                                    {
                                        journal.Cursor = cursor;

                                        if (journal.InitializeForPlayback())
                                        {
                                            ProcessJournalChanges(journal, cursor);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("BackupSourceToDestination.PerformIncrementalBackup", ex.ToString());
                }
            }
            finally
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
            }
        }

        /// <summary>
        /// Runs on a timer thread and only signals; the work happens on the thread waiting in
        /// WaitForStop.
        /// </summary>
        private void OnTick(object obj)
        {
            CheckTimesEvent.Set();
        }

        /// <summary>
        /// Event loop of a continuous backup. It starts journal monitoring when a journal is given,
        /// then waits on the signals and handles them one at a time until cancellation. WaitAny
        /// returns the lowest signaled index, so cancellation (index 0) wins over everything else.
        /// Without a journal, periodic full rescans driven by the timer replace journal playback.
        /// </summary>
        private void WaitForStop(IJournal journal = null)
        {
            System.Threading.Timer timer = new Timer(OnTick);

            // Example: at 10:15:20, seconds is 40, so the first tick is due after 1 minute 40
            // seconds at 10:17:00 and then every minute.
            int seconds = 60 - DateTime.Now.Second % 60;

            timer.Change(new TimeSpan(0, 1, seconds), new TimeSpan(0, 1, 0));

            EventLogger.Singleton.LogInformation("BackupSourceToDestination.WaitForStop", String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            if (null != journal)
            {
                // An empty StartUSN leaves the journal's own cursor in place.
                if (!string.IsNullOrEmpty(StartUSN))
                {
                    journal.Cursor = StartUSN;
                }

                try
                {
                    BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                    journal.StartChangeMonitoring();
                }
                finally
                {
                    BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
                }
            }

            bool done = false;

            WaitHandle[] waitHandles = (null != journal) ? new WaitHandle[] 
            {
                CancelTokenSource.Token.WaitHandle,
                CheckTimesEvent,
                ScanNewItemsEvent,
                ShadowCopyNowEvent,
                RetryNowEvent,
                journal.PendingChangesEvent,
                journal.FaultedEvent
            }
            : new WaitHandle[] 
            {
                CancelTokenSource.Token.WaitHandle,
                CheckTimesEvent,
                ScanNewItemsEvent,
                ShadowCopyNowEvent,
                RetryNowEvent
            };

            while (!done)
            {
                switch (WaitHandle.WaitAny(waitHandles))
                {
                    case 0:
                        done = true;
                        break;
                    case 1:
                        // Without a journal, a rescan is requested whenever the full-scan interval
                        // has passed.
                        if (null == journal)
                        {
                            if (TimeElapsedSinceLastFullScan())
                            {
                                ScanNewItemsEvent.Set();
                            }
                        }

                        CheckTimes();
                        break;
                    case 2:
                        // Waits up to one second, ending early on cancel, before resetting the
                        // request and running an incremental pass without verification. On cancel
                        // the signal stays set, but index 0 wins on the next wait.
                        if (!CancelTokenSource.Token.WaitHandle.WaitOne(1000))
                        {
                            ScanNewItemsEvent.Reset();

                            PerformIncrementalBackup(false);
                        }
                        break;
                    // The auto-reset shadow-copy signal was consumed by WaitAny, so
                    // ShadowCopyFiles is given false and processes the whole queue.
                    case 3:
                        ShadowCopyFiles(false);
                        break;
                    case 4:
                        RetryErrors();
                        break;
                    case 5:
                        // Waits up to 15 seconds, ending early on cancel, before playing back the
                        // pending changes. Playback errors are ignored, and NotifyChangesEvent is
                        // then set on the journal.
                        if (!CancelTokenSource.Token.WaitHandle.WaitOne(15000))
                        {
                            if (null != journal)
                            {
                                try
                                {
                                    ProcessJournalChanges(journal);
                                }
                                catch
                                {
                                }

                                journal.NotifyChangesEvent.Set();
                            }
                        }
                        break;
                    case 6:
                        // A faulted journal cancels the token, which ends the loop on the next
                        // wait.
                        CancelTokenSource.Cancel();
                        break;
                }
            }

            // The timer is disposed only after the loop ends.
            timer.Dispose();
        }

        /// <summary>
        /// Runs a verifying incremental pass, then stays in WaitForStop until cancelled. Journal
        /// monitoring starts from StartUSN when it is known, otherwise from the journal's own
        /// cursor. When journals are not supported (NotSupportedException), the loop runs without
        /// one. Other exceptions reach the continuous action's catch.
        /// </summary>
        private void PerformContinuousBackup()
        {
            EventLogger.Singleton.LogInformation("BackupSourceToDestination.PerformContinuousBackup", String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            PerformIncrementalBackup(true);

            try
            {
                using (IJournal journal = SourceSession.CreateJournal())
                {
                    JournalID = journal.JournalID;

                    if (!string.IsNullOrEmpty(StartUSN))
                    {
                        journal.Cursor = StartUSN;
                    }

                    // Reads the cursor back, so StartUSN and the journal agree even when StartUSN
                    // was empty.
                    StartUSN = journal.Cursor;

                    WaitForStop(journal);
                }
            }
            catch (NotSupportedException)
            {
                WaitForStop();
            }
        }

        private string MutexName
        {
            // Removes non-word characters and underscores from both base paths. Example:
            // "C:\Data_1" and "E:\" give "backupMutexCData1E".
            get { return String.Format("backupMutex{0}{1}", Regex.Replace(SourceSession.BasePath, @"\W|_", ""), Regex.Replace(DestinationSession.BasePath, @"\W|_", "")); }
        }

        /// <summary>
        /// Returns the folder's Exists value. Any exception is logged and counted as "does not
        /// exist".
        /// </summary>
        public bool CheckExists(IFolder folder)
        {
            bool exists = false;

            try
            {
                exists = folder.Exists;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CheckExists", String.Format("{0} - {1}", folder.FullName, ex.ToString()));
            }

            return exists;
        }

        /// <summary>
        /// Logs in to any session that needs it, rethrowing after the failure is reported. When
        /// both roots are reachable it resolves the machine and store folders, creating the store
        /// (with fresh metadata and cleared file records) when missing. It then starts the
        /// scheduled or continuous task and waits up to one second for it to begin. Missing roots
        /// are only reported.
        /// </summary>
        public void Start(bool scheduled, bool retry)
        {
            if (SourceSession is ISessionAuthentication)
            {
                try
                {
                    (SourceSession as ISessionAuthentication).Login();
                }
                catch
                {
                    BackupManager.OnAuthenticationFailed(SourceSession.FriendlyName);

                    throw;
                }
            }

            if (DestinationSession is ISessionAuthentication)
            {
                try
                {
                    (DestinationSession as ISessionAuthentication).Login();
                }
                catch
                {
                    BackupManager.OnAuthenticationFailed(DestinationSession.FriendlyName);

                    throw;
                }
            }

            if (CheckExists(SourceSession.Folder))
            {
                bool doCreate = false;

                if (CheckExists(DestinationSession.Folder))
                {
                    // The trailing separator makes MachineName a folder name for the Path.Combine
                    // calls below.
                    MachineName = SourceSession.StorageInfo.MachineName + "\\";

                    MachinePath = System.IO.Path.Combine("DALMEVIA SmartWare.swstor", MachineName);

                    // The store path is the fixed root folder, the machine name and the normalized
                    // source volume name.
                    DestinationPath = System.IO.Path.Combine("DALMEVIA SmartWare.swstor", MachineName, VolumeInfo.NormalizeVolume(SourceSession.StorageInfo.FolderName));

                    DestinationMachine = DestinationSession.Folder.Folder(MachinePath);
                    DestinationStore = DestinationSession.Folder.Folder(DestinationPath);
                    if (!DestinationStore.Exists)
                    {
                        doCreate = true;

                        DestinationStore.Create(null);

                        // A newly created store drops any earlier per-file records for this
                        // destination, so every file is compared again.
                        SourceManifest.TryDeleteFileInfoForDestination(SourceSession.BasePath, DestinationID);
                        WriteMetaData();
                    }

                    // Continuous runs always get a long-running task. Scheduled runs get one only
                    // when the store was just created and a first full copy is expected.
                    bool longRunning = (!scheduled ? true : doCreate);
                    if (scheduled)
                    {
                        Task = Task.Factory.StartNew(() => this.actionStartScheduledBackup(this), longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.PreferFairness);
                    }
                    else
                    {
                        Task = Task.Factory.StartNew(() => this.actionStartContinuousBackup(this), longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.PreferFairness);
                    }

                    // Returns after one second even when the task never signals, for example when
                    // another run holds the mutex.
                    StartedEvent.WaitOne(1000);
                }
                else
                {
                    BackupManager.OnDestinationNotFound(DestinationSession.FriendlyName);
                }
            }
            else
            {
                BackupManager.OnSourceNotFound(SourceSession.FriendlyName);
            }
        }

        public string MachineName
        {
            get;
            private set;
        }

        /// <summary>
        /// Cancellation makes every rule match return Disabled. FileBackup reacts to Disabled by
        /// cancelling, and callers that look only for included or excluded results skip the item.
        /// Otherwise the rules are asked with the tokenized source path.
        /// </summary>
        public virtual Result MatchBackup(string sourcePath, string sourceFile, ItemAttributes attributes, string destination)
        {
            if(CancelTokenSource.Token.WaitHandle.WaitOne(0))
            {
                return Result.Disabled;
            }
            return Rules.MatchBackup(SourceSession, sourcePath, SourceSession.Tokenize(sourcePath), sourceFile, attributes, destination);
        }

        /// <summary>
        /// The BackupManager limit used by RemoveExcessiveVersions.
        /// </summary>
        private int MaxVersions
        {
            get { return BackupManager.MaxVersions; }
        }

        /// <summary>
        /// Before a new copy replaces a destination file, the existing file is renamed to a version
        /// name in the same folder, then old versions are pruned. Example: "report.txt" becomes
        /// "report@" plus the 32 hex digits of a new GUID plus ".txt".
        /// </summary>
        private void VersionExistingFile(string fullpath)
        {
            if (DestinationSession.Exists(fullpath))
            {
                if (string.IsNullOrEmpty(fullpath))
                {
                    return;
                }

                string[] parts = DestinationSession.Tokenize(fullpath);

                string name = parts[parts.Length - 1];

                // Only the last occurrence of the name is removed, which matters when a folder
                // has the same text as the file.
                string path = fullpath.Substring(0, fullpath.LastIndexOf(name));

                string extension = MIVIRIO.Path.GetExtension(name);

                string namebody = string.IsNullOrEmpty(extension) ? name : name.Replace(extension, String.Empty);

                // Hyphens are removed from the GUID text, so the version name holds only hex
                // digits between "@" and the extension.
                string filename = String.Format("{0}@{1}{2}", namebody, Guid.NewGuid().ToString().Replace("-", string.Empty), extension);

                string version_fullpath = MIVIRIO.Path.Combine(path, filename);

                IFile source = DestinationSession.Folder.File(DestinationSession.CombinePath(path, name));

                // The move overwrites, and it leaves the original name free for the new copy.
                source.Move(version_fullpath, true);

                RemoveExcessiveVersions(fullpath);
            }
        }

        /// <summary>
        /// Deletes old versions of a destination file beyond the configured limit. Version files
        /// match "name@*ext", are sorted newest first by last write time, and the newest
        /// MaxVersions - 1 are kept; the live file has no "@" and is not matched. Example: with
        /// MaxVersions 3, two versions plus the live file remain. A limit of 0 or 1 keeps no
        /// versions. Errors are logged per file and overall.
        /// </summary>
        private void RemoveExcessiveVersions(string fullpath)
        {
            if (string.IsNullOrEmpty(fullpath))
            {
                return;
            }

            try
            {
                string[] parts = DestinationSession.Tokenize(fullpath);

                string name = parts[parts.Length - 1];

                string path = fullpath.Substring(0, fullpath.LastIndexOf(name));

                string extension = MIVIRIO.Path.GetExtension(name);

                string namebody = string.IsNullOrEmpty(extension) ? name : name.Replace(extension, String.Empty);

                string version = namebody + "@*" + extension;

                IFolder folder = DestinationSession.Folder.Folder(path);

                // Only files matching the version pattern are listed, ordered newest first.
                var fileList = new List<IItem>(folder.Items(FilterBy.Files, version).OrderByDescending(UtcSelector));

                List<IItem> versionsToKeep = new List<IItem>(fileList.Take(Math.Max(1, MaxVersions) - 1));
                IEnumerable<IItem> versionsToDelete = fileList.Except(versionsToKeep);

                foreach (IItem file in versionsToDelete)
                {
                    IFile actualFile = file as IFile;
                    try
                    {
                        actualFile.Delete();
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Singleton.LogError("FileBackup.RemoveExcessiveVersions", String.Format("{0} = {1}", actualFile.FullName, ex.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("FileBackup.RemoveExcessiveVersions", String.Format("{0} - {1}", fullpath, ex.ToString()));
            }
        }

        /// <summary>
        /// Backs up one source file according to the rules. Included files are marked pending. A
        /// changed file is either deferred to the shadow-copy queue (large enough, shadow copy on,
        /// not already copying from a snapshot) or copied to a temporary destination item and moved
        /// into place after the old copy is versioned. File statistics are always written at the
        /// end. Excluded files lose their manifest rows when the statistics rules also exclude
        /// them. A missing source file loses its row.
        /// </summary>
        private void FileBackup(string path, string file, IFolder vss = null)
        {
            IFile item = SourceSession.Folder.File(SourceSession.CombinePath(path, file));

            if (item.Exists)
            {
                var result = MatchBackup(item.Parent.TransportPath, item.Name, item.Attributes, DestinationSession.BasePath);

                switch (result)
                {
                    // Shadow-copy and children-excluded results copy nothing here.
                    case Result.IncludedShadowCopy:
                    case Result.IncludedWithChildrenExcluded:
                        break;

                    case Result.IncludedExplicit:
                    case Result.IncludedImplicit:

                        string[] parts = SourceSession.Tokenize(path);

                        // The pending mark comes before any copy, so an interrupted copy still
                        // leaves a record for this destination.
                        SourceManifest.TrySetFilePendingBackup(SourceSession.BasePath, DestinationID, (long)item.Size, parts, file);

                        // A vanished store raises BackupStoreNotFoundException, which makes
                        // ProcessEntry disable the pairing.
                        if (!DestinationStore.Exists)
                        {
                            throw (new BackupStoreNotFoundException());
                        }
                        else
                        {
                            bool done_success = false;

                            bool done_file_exists = false;

                            try
                            {
                                IFile destinationItem = item.GetDestinationItem(this);

                                // Unchanged files skip the copy and are recorded as successful and
                                // present.
                                if (item.Changed(destinationItem, parts, DestinationID))
                                {
                                    done_file_exists = destinationItem.Exists;

                                    // Large files outside a shadow-copy pass are only queued for
                                    // the next shadow-copy pass. They are recorded with success
                                    // false.
                                    if ((null == vss) && ShadowCopyEnabled && (item.Size >= ShadowCopySize))
                                    {
                                        SourceManifest.SetShadowCopyForDestination(SourceSession, SourceSession.BasePath, SourceID, Rules, path, file, (long)item.Size, parts, item.Attributes, item.LastWriteTimeUTC.ToFileTimeUtc(), DestinationSession.BasePath, DestinationID, done_file_exists, false);
                                    }
                                    else
                                    {
                                        done_success = true;

                                        // Free capacity is checked before copying when the
                                        // destination reports it. Example: 100 bytes free and a
                                        // 200-byte file gives DriveFullException.
                                        if ((null != DestinationSession.StorageInfo) && (DestinationSession.StorageInfo.FreeCapacity < item.Size))
                                        {
                                            throw (new DriveFullException());
                                        }

                                        IFile tempItem = item.GetTempDestinationItem(this);

                                        // During a shadow-copy pass the snapshot's copy of the
                                        // file is read instead of the live file.
                                        if (null != vss)
                                        {
                                            item = vss.Folder(path).File(file);
                                        }

                                        try
                                        {
                                            try
                                            {
                                                tempItem.CopyEx(item, CancelTokenSource.Token, true);
                                            }
                                            catch
                                            {
                                                // A failed snapshot copy is retried once from the
                                                // live source; without a snapshot the error
                                                // propagates.
                                                if (null != vss)
                                                {
                                                    item = SourceSession.Folder.File(SourceSession.CombinePath(path, file));

                                                    tempItem.CopyEx(item, CancelTokenSource.Token, true);
                                                }
                                                else
                                                {
                                                    throw;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            while (ex.InnerException != null)
                                            {
                                                ex = ex.InnerException;
                                            }

                                            Int32 hr = Marshal.GetHRForException(ex);

                                            // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
                                            if ((Macros.MAKE_HRESULT(Macros.SEVERITY_ERROR, Macros.FACILITY_WIN32, Macros.ERROR_SHARING_VIOLATION) == hr) ||
                                                (Macros.MAKE_HRESULT(Macros.SEVERITY_ERROR, Macros.FACILITY_WIN32, Macros.ERROR_LOCK_VIOLATION) == hr))
                                            {
                                                // A locked or shared source file is queued for
                                                // shadow copy before the error is rethrown, and
                                                // ProcessEntry records the error.
                                                done_success = false;

                                                SourceManifest.SetShadowCopyForDestination(SourceSession, SourceSession.BasePath, SourceID, Rules, path, file, (long)item.Size, parts, item.Attributes, item.LastWriteTimeUTC.ToFileTimeUtc(), DestinationSession.BasePath, DestinationID, done_file_exists, false);
                                            }

                                            throw;
                                        }

                                        // The older destination copy is versioned only after the
                                        // temporary copy succeeded, so a failed copy leaves the
                                        // destination untouched.
                                        VersionExistingFile(destinationItem.FullName);

                                        tempItem.Move(destinationItem.FullName, true);

                                       done_file_exists = true;
                                    }
                                }
                                else
                                {
                                    done_success = true;
                                    done_file_exists = true;
                                }
                            }
                            finally
                            {
                                // Runs on success and failure alike, recording the file's size,
                                // attributes and time with the two outcome flags.
                                SourceManifest.SetFileStatistics(SourceSession, SourceSession.BasePath, SourceID, Rules, path, file, (long)item.Size, parts, item.Attributes, item.LastWriteTimeUTC.ToFileTimeUtc(), DestinationSession.BasePath, DestinationID, done_success, done_file_exists);
                            }
                        }
                        break;

                    case Result.ExcludedImplicit:
                    case Result.ExcludedExplicit:
                        {
                            string[] partpaths = SourceSession.Tokenize(path);

                            Int64 sourceid = SourceManifest.GetPathID(SourceSession.BasePath, partpaths);

                            Int64 fileid = SourceManifest.GetFileID(SourceSession.BasePath, sourceid, file);

                            // Only a file the manifest already knows is checked against the
                            // statistics rules before its row is deleted.
                            if (-1 != fileid)
                            {
                                Categories categories = Categories.None;

                                switch (Rules.MatchStatistics(SourceSession, String.Empty, path, partpaths, file, string.Empty, true, out categories, item.Attributes))
                                {
                                    case Result.ExcludedImplicit:
                                    case Result.ExcludedExplicit:
                                        {
                                            SourceManifest.DeleteFile(SourceSession.BasePath, partpaths, file);
                                        }
                                        break;
                                }
                            }
                        }

                        break;

                    // A Disabled result means cancellation was requested; cancelling again stops
                    // the calling loops.
                    case Result.Disabled:
                        CancelTokenSource.Cancel();
                        break;
                }
            }
            else
            {
                // A missing source file is forgotten only while the source root is reachable, so
                // an offline drive does not wipe the manifest.
                if (SourceSession.Folder.Exists)
                {
                    string[] baseparts = SourceSession.Tokenize(path);

                    SourceManifest.DeleteFile(SourceSession.BasePath, baseparts, file);
                }
            }
        }

        /////////////////////////////////////////////////////////////////
        // Retry Properties 
        /////////////////////////////////////////////////////////////////
        private long LastRetryTime = DateTime.Now.ToFileTimeUtc();
        /// <summary>
        /// Cached retry interval: read from the "RetryTime" app setting, 15 minutes when missing or
        /// not a whole number, and never below 5 minutes.
        /// </summary>
        private long? _retryTimeInMinutes = null;

        private long RetryTimeInMinutes
        {
            get
            {
                if (!_retryTimeInMinutes.HasValue)
                {
                    try
                    {
                        long retryTime = 0;

                        if (!long.TryParse(System.Configuration.ConfigurationManager.AppSettings["RetryTime"], out retryTime))
                        {
                            _retryTimeInMinutes = 15L;
                        }
                        else
                        {
                            _retryTimeInMinutes = retryTime;
                        }
                    }
                    catch
                    {
                        _retryTimeInMinutes = 15L;
                    }

                    _retryTimeInMinutes = Math.Max(5L, _retryTimeInMinutes.Value);
                }

                return _retryTimeInMinutes.Value;
            }
        }

        /// <summary>
        /// Reprocesses every file recorded with an error for this destination, as a data overwrite
        /// through ProcessEntry. Files that fail again get their error recorded again. The retry
        /// signal is reset and the retry time is restarted first, so CheckTimes waits a full
        /// interval. Errors are logged by message only.
        /// </summary>
        private void RetryErrors()
        {
            EventLogger.Singleton.LogInformation("RetryErrors", String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            try
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                RetryNowEvent.Reset();

                LastRetryTime = DateTime.Now.ToFileTimeUtc();

                using (DataTable table = SourceManifest.GetErrorFileReader(SourceSession.BasePath, DestinationID))
                {
                    using (IDataReader reader = table.CreateDataReader())
                    {
                        bool doFullStop = false;

                        while (reader.Read() && !doFullStop)
                        {
                            Int64 pathID = reader.GetInt64(0);

                            string path = SourceManifest.GetPath(SourceSession.BasePath, pathID);

                            string file = reader.GetString(1);

                            // ProcessEntry adds the trailing separator that the path may lack.
                            ProcessEntry(path, file, ChangeReasons.DataOverwrite);
                        }
                    }
                }

                SourceManifest.Commit(SourceSession.BasePath);
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("RetryErrors", ex.Message);
            }
            finally
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
            }
        }

        private double? _shadowCopyTimeInHours = null;

        /// <summary>
        /// Cached shadow-copy interval: read from the "ShadowCopyTime" app setting, 2 hours when
        /// missing or not numeric, and never below 0.5 hours.
        /// </summary>
        private double ShadowCopyTimeInHours
        {
            get
            {
                if (!_shadowCopyTimeInHours.HasValue)
                {
                    try
                    {
                        double shadowCopyTime = 0;

                        if (!double.TryParse(System.Configuration.ConfigurationManager.AppSettings["ShadowCopyTime"], out shadowCopyTime))
                        {
                            _shadowCopyTimeInHours = 2.0;
                        }
                        else
                        {
                            _shadowCopyTimeInHours = shadowCopyTime;
                        }
                    }
                    catch
                    {
                        _shadowCopyTimeInHours = 2.0;
                    }

                    _shadowCopyTimeInHours = Math.Max(0.5, _shadowCopyTimeInHours.Value);
                }

                return _shadowCopyTimeInHours.Value;
            }
        }

        /// <summary>
        /// Stored like LastFullScanTime, in its own registry subkey with one value per pairing; an
        /// absent value reads as 20 days ago.
        /// </summary>
        private UInt64 LastShadowCopyTime
        {
            get
            {
                string registryKey = System.IO.Path.Combine(RegistrySettings.RegistryAppPath, "LastShadowCopyTime\\");

                using (Microsoft.Win32.RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryKey))
                {
                    DateTime defaultTime = DateTime.Now.Subtract(new TimeSpan(20, 0, 0, 0));

                    UInt64 defaultValue = (UInt64)defaultTime.ToFileTimeUtc();

                    string name = string.Format("{0}+{1}", SourceSession.BasePath, DestinationSession.BasePath);

                    UInt64 fileTime = Convert.ToUInt64(rootKey.GetValue(name, defaultValue));

                    return fileTime;
                }
            }

            set
            {
                string registryKey = System.IO.Path.Combine(RegistrySettings.RegistryAppPath, "LastShadowCopyTime\\");

                using (Microsoft.Win32.RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryKey))
                {
                    string name = string.Format("{0}+{1}", SourceSession.BasePath, DestinationSession.BasePath);

                    rootKey.SetValue(name, value, Microsoft.Win32.RegistryValueKind.QWord);
                }
            }
        }

        private ulong? _shadowCopySize = null;

        /// <summary>
        /// Minimum size, in bytes, for deferring a file to shadow copy. When the size setting is
        /// off or set to 0, the threshold is UInt64.MaxValue, so only a file of that exact size
        /// would qualify. The result is never below 1.
        /// </summary>
        private ulong ShadowCopySize
        {
            get
            {
                if (!_shadowCopySize.HasValue)
                {
                    if (RegistrySettings.EnableShadowCopySize)
                    {
                        _shadowCopySize = RegistrySettings.ShadowCopySize;
                        
                        if (0 == _shadowCopySize.Value)
                        {
                            _shadowCopySize = UInt64.MaxValue;
                        }
                    }
                    else
                    {
                        _shadowCopySize = UInt64.MaxValue;
                    }
                }

               return Math.Max(1, _shadowCopySize.Value);
            }
        }

        private bool? _shadowCopyEnabled = null;

        /// <summary>
        /// Read from the registry once and cached for the life of the object.
        /// </summary>
        private bool ShadowCopyEnabled
        {
            get
            {
                if (!_shadowCopyEnabled.HasValue)
                {
                    _shadowCopyEnabled = RegistrySettings.EnableShadowCopy;
                }

                return _shadowCopyEnabled.Value;
            }
        }

        /// <summary>
        /// Sends each queued row (path ID, file name) through ProcessEntry as a data overwrite with
        /// the given folder. FileBackup then copies from it and does not defer the file again. The
        /// manifest is committed at the end and the active indicator is always cleared.
        /// </summary>
        private void ShadowCopyFiles(DataTable table, IFolder vss)
        {
            try
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, true);

                using (IDataReader reader = table.CreateDataReader())
                {
                    bool doFullStop = false;

                    while (reader.Read() && !doFullStop)
                    {
                        Int64 pathID = reader.GetInt64(0);

                        string path = SourceManifest.GetPath(SourceSession.BasePath, pathID);

                        string file = reader.GetString(1);

                        ProcessEntry(path, file, ChangeReasons.DataOverwrite, vss);
                    }
                }

                SourceManifest.Commit(SourceSession.BasePath);
            }
            finally
            {
                BackupManager.OnDestinationActive(DestinationSession.BasePath, false);
            }
        }

        /// <summary>
        /// Processes the shadow-copy queue, reading from a snapshot when one can be taken and from
        /// the live source folder otherwise. The initialBackup flag is passed to the manifest
        /// queries and stays true only when no shadow-copy request is pending. Only non-initial
        /// passes store LastShadowCopyTime, so the timer still asks for a full pass later.
        /// </summary>
        private void ShadowCopyFiles(bool initialBackup)
        {
            EventLogger.Singleton.LogInformation("ShadowCopyFiles",
                                                 String.Format("{0} => {1} {2}", SourceSession.BasePath, DestinationSession.BasePath, DestinationSession.FriendlyName));

            // WaitOne(0) consumes a pending request. A request made since the caller's check turns
            // this into a full pass.
            initialBackup = initialBackup && (!ShadowCopyNowEvent.WaitOne(0));

            try
            {
                ShadowCopyNowEvent.Reset();

                if (SourceManifest.HasShadowCopyFiles(SourceSession.BasePath, DestinationID, initialBackup))
                {
                    using (DataTable table = SourceManifest.GetShadowCopyFileReader(SourceSession.BasePath, DestinationID, initialBackup))
                    {
                        try
                        {
                            // The snapshot is disposed right after the pass. If taking it or
                            // copying from it throws, the same rows are processed again from the
                            // live folder.
                            using (IFolder vss = SourceSession.Snapshot(false))
                            {
                                ShadowCopyFiles(table, vss);
                            }
                        }
                        catch (Exception ex)
                        {
                            EventLogger.Singleton.LogError("ShadowCopyFiles", ex.Message);

                            ShadowCopyFiles(table, SourceSession.Folder);
                        }
                    }
                }

                if (!initialBackup)
                {
                    LastShadowCopyTime = (UInt64)DateTime.Now.ToFileTimeUtc();
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("ShadowCopyFiles", ex.Message);
            }
        }

        private void VerifyBackup()
        {

        }

        /// <summary>
        /// Backs up files that the manifest's diff for the given category table reports for this
        /// source and destination. Rows hold a file ID and a path ID. The path text is looked up
        /// again only when the path ID changes: rows for paths 7, 7 and 9 need two lookups. A
        /// failing row is logged and the next row is read.
        /// </summary>
        protected void CheckForMissingFiles(string tableName)
        {
            try
            {
                using (DataTable table = SourceManifest.GetDiffFileReader(SourceSession.BasePath, SourceID, DestinationID, tableName))
                {
                    using (IDataReader dataReader = table.CreateDataReader())
                    {
                        Int64 lastPathId = -1;

                        string path = string.Empty;

                        while (dataReader.Read())
                        {
                            try
                            {
                                Int64 fileId = dataReader.GetInt64(0);
                                Int64 pathId = dataReader.GetInt64(1);

                                if (pathId != lastPathId)
                                {
                                    path = SourceManifest.GetPath(SourceSession.BasePath, pathId);

                                    lastPathId = pathId;
                                }

                                string file = SourceManifest.GetFile(SourceSession.BasePath, fileId);

                                // Called without a snapshot, so large changed files may be
                                // deferred to shadow copy again.
                                FileBackup(path, file);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.Singleton.LogError("BackupSourceToDestination.CheckForMissingFiles", ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupSourceToDestination.CheckForMissingFiles", ex.ToString());
            }
        }

        /// <summary>
        /// Maps each selected category flag to its diff table name and checks the tables in a fixed
        /// order. Example: Flags of Documents|Music check "Document" and then "Music".
        /// </summary>
        protected void CheckForMissingFiles()
        {
            // The Everything mask must be fully present, not just partly set, before the
            // "FileFolder" table is checked.
            if ((Flags & Categories.Everything) == Categories.Everything)
            {
                CheckForMissingFiles("FileFolder");
            }

            if ((Flags & Categories.Documents) == Categories.Documents)
            {
                CheckForMissingFiles("Document");
            }

            if ((Flags & Categories.Mail) == Categories.Mail)
            {
                CheckForMissingFiles("Mail");
            }

            if ((Flags & Categories.Movies) == Categories.Movies)
            {
                CheckForMissingFiles("Movie");
            }

            if ((Flags & Categories.Music) == Categories.Music)
            {
                CheckForMissingFiles("Music");
            }

            if ((Flags & Categories.Other) == Categories.Other)
            {
                CheckForMissingFiles("Other");
            }

            if ((Flags & Categories.Pictures) == Categories.Pictures)
            {
                CheckForMissingFiles("Picture");
            }
        }
    }
}
