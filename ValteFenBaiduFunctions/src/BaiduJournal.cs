using System;
using System.Threading;
using System.Threading.Tasks;
using ElsaVio.DataContracts;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// The account's differences since Cursor (empty: everything in the application's folder).
    /// </summary>
    public class BaiduJournal : IJournal
    {
        private readonly BaiduSession _session;

        public BaiduJournal(BaiduSession session)
        {
            _session = session;
            JournalID = session.Identifier;
            Cursor = string.Empty;
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new AutoResetEvent(false);
        }

        public string JournalID { get; private set; }

        public string Cursor { get; set; }

        public AutoResetEvent PendingChangesEvent { get; private set; }

        public AutoResetEvent NotifyChangesEvent { get; private set; }

        public AutoResetEvent FaultedEvent { get; private set; }

        /// <summary>
        /// An account has no change notifications; the engine plays the differences back.
        /// </summary>
        public bool StartChangeMonitoring()
        {
            return false;
        }

        public bool InitializeForPlayback()
        {
            return true;
        }

        public bool IsValidCursor(string cursor)
        {
            return true;
        }

        /// <summary>
        /// Plays the differences from Cursor to the callback, a deleted item as FileDelete and any
        /// other as Deleted (an entry from a cloud delta), and moves Cursor past them; the task
        /// has ended when this returns.
        /// </summary>
        public Task NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            DiffInformation differences;
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                differences = new ElsaVio.File(_session.Api).GetDifferences(string.IsNullOrEmpty(Cursor) ? "null" : Cursor);
                foreach (MetaData entry in differences.Entries)
                {
                    if (entry.Path.StartsWith(BaiduSession.AppFolder + "/", StringComparison.Ordinal))
                    {
                        string path = _session.FullPath(entry.Path.Substring(BaiduSession.AppFolder.Length));
                        IItem item = entry.IsDirectory ? (IItem)new BaiduFolder(path, _session, entry) : new BaiduFile(path, _session, entry);
                        callback(item, entry.IsDeleted ? ChangeReasons.FileDelete : ChangeReasons.Deleted);
                    }
                }
                Cursor = differences.Cursor;
            }
            while (differences.HasMore);
            return Task.FromResult(true);
        }

        public void Dispose()
        {
        }
    }
}
