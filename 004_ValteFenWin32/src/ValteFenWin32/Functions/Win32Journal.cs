using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Functions;
using WDFileWatcher;
using ChangeNotificationHandler = ValteFen.Functions.ChangeNotificationHandler;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The NTFS change journal of a local session's volume, read through WDFileWatcher's
    /// ChangeJournal. JournalID and Cursor are the journal's ID and the USN playback starts at.
    /// </summary>
    public class Win32Journal : IJournal
    {
        /// <summary>
        /// How often continuous monitoring asks the engine to play the journal back.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

        private readonly ValteFen.Factories.ISession _session;
        private readonly ChangeJournal _journal;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private ChangeNotificationHandler _callback;
        private CancellationToken _token;

        /// <summary>
        /// A first read to the journal's end reports its ID and next USN; a volume without a
        /// usable journal throws NotSupportedException, which sends the engine to full scans.
        /// </summary>
        public Win32Journal(ValteFen.Factories.ISession session)
        {
            _session = session;
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new AutoResetEvent(false);
            _journal = new ChangeJournal(Path.GetPathRoot(session.BasePath));
            _journal.OnChangeNotification += OnChangeNotification;
            _journal.OnChangeNotificationCompleted += OnChangeNotificationCompleted;
            uint result = _journal.NotifyChanges();
            if (result != 0)
            {
                Dispose();
                throw new NotSupportedException(new Win32Exception((int)result).Message);
            }
        }

        public string JournalID { get; private set; }

        public string Cursor { get; set; }

        public AutoResetEvent PendingChangesEvent { get; private set; }

        public AutoResetEvent NotifyChangesEvent { get; private set; }

        public AutoResetEvent FaultedEvent { get; private set; }

        public bool InitializeForPlayback()
        {
            return IsValidCursor(Cursor);
        }

        /// <summary>
        /// A cursor is valid when the journal can be positioned at it.
        /// </summary>
        public bool IsValidCursor(string cursor)
        {
            ulong journalID;
            long usn;
            return ulong.TryParse(JournalID, out journalID) && long.TryParse(cursor, out usn) && _journal.InitializeForPlayback(journalID, usn);
        }

        /// <summary>
        /// Plays the changes from Cursor to the callback and moves Cursor past them; the task has
        /// ended when this returns.
        /// </summary>
        public Task NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            if (!InitializeForPlayback())
            {
                throw new InvalidOperationException("The journal cannot be read from cursor " + Cursor);
            }
            _callback = callback;
            _token = cancellationToken;
            try
            {
                uint result = _journal.NotifyChanges();
                if (result != 0)
                {
                    FaultedEvent.Set();
                    throw new Win32Exception((int)result);
                }
            }
            finally
            {
                _callback = null;
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Every poll interval the engine is told that changes may be pending, and the next
        /// interval starts once it has played them back (NotifyChangesEvent).
        /// </summary>
        public bool StartChangeMonitoring()
        {
            new Thread(() =>
            {
                while (!_stop.WaitOne(PollInterval))
                {
                    PendingChangesEvent.Set();
                    if (1 == WaitHandle.WaitAny(new WaitHandle[] { NotifyChangesEvent, _stop })) break;
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        private void OnChangeNotification(ulong journalID, long usn, string path, string file, UsnReasons reason, FileAttributes attributes, out bool stop)
        {
            stop = false;
            // The first read, made to learn where the journal ends, has no one to tell.
            if (_callback == null) return;
            var folder = new Win32Folder(path, _session);
            IItem item = ((attributes & FileAttributes.Directory) == FileAttributes.Directory) ? (IItem)new Win32Folder(file, folder) : new Win32File(file, folder);
            _callback(item, (ChangeReasons)(uint)reason);
            stop = _token.IsCancellationRequested;
        }

        private void OnChangeNotificationCompleted(ulong journalID, long usn, uint result)
        {
            JournalID = journalID.ToString();
            Cursor = usn.ToString();
        }

        public void Dispose()
        {
            _stop.Set();
            _journal.Dispose();
        }
    }
}
