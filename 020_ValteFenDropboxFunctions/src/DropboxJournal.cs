/*
 * Reports remote changes for a session by paging through the Dropbox delta feed. NotifyChanges
 * starts a task that runs asyncNotifyChanges. That loop calls Delta from the stored Cursor,
 * resolves each entry to a folder or file under the session folder, and invokes the callback.
 * Cursor advances only after a whole page has been handled. The other IJournal members return
 * fixed answers, and the three events start unsignaled.
 */
using ValteFen.Factories;
using ValteFen.Functions;
using System;
using System.Threading;
using System.Threading.Tasks;
using Dropbox.RestApi;
using Dropbox.RestApi.Support;

namespace ValteFenDropbox.Functions
{
    public class DropboxJournal : IJournal
    {
        public DropboxJournal(ISession session)
        {
            Session = session;
            JournalID = Session.Identifier;
            // Starts empty, so the first Delta call carries no earlier position.
            Cursor = string.Empty;
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new AutoResetEvent(false);
        }

        #region Lambdas

        /// <summary>
        /// Checks cancellation before each page, before each entry and before saving the cursor. It
        /// keeps looping while the page reports more entries or sets the reset flag.
        /// </summary>
        private Action<ChangeNotificationHandler, DropboxJournal, CancellationToken> asyncNotifyChanges = (callback, journal, cancellationToken) =>
        {
            DeltaInfoItem delta = null;
            
            do
            {
                if (cancellationToken.WaitHandle.WaitOne(0))
                {
                    break;
                }

                // The cursor contains everything we need for a differential
                // synchronization.
                delta = DropboxAPI.Delta(journal.Session, journal.Cursor);
                for (int i = 0; i < delta.Entries.Count; i++)
                {
                    if (cancellationToken.WaitHandle.WaitOne(0))
                    {
                        break;
                    }

                    // Entries of length 1 are skipped. Otherwise element 0 is the path and element
                    // 1 is the directory flag, and every entry handled is reported as
                    // ChangeReasons.Deleted.
                    if (delta.Entries[i].Length != 1)
                    {
                        // The path is combined with the session folder, forward slashes become
                        // backslashes, and leading backslashes are trimmed.
                        string path = journal.Session.CombinePath(journal.Session.Folder.FullName, delta.Entries[i][0].ToString()).Replace('/', '\\').TrimStart(new char[] { '\\' });

                        // This cast throws if element 1 is not a boolean.
                        if ((bool)delta.Entries[i][1])
                        {
                            var folder = journal.Session.Folder.Folder(path) ;

                            if (folder != null)
                            {
                                callback(folder, ChangeReasons.Deleted);
                            }
                        }
                        else
                        {
                            var file = journal.Session.Folder.File(path);

                            if (file != null)
                            {
                                callback(file, ChangeReasons.Deleted);
                            }
                        }
                    }
                }

                // If cancelled mid-page the cursor is kept, so the page is read again next time.
                if (cancellationToken.WaitHandle.WaitOne(0))
                {
                    break;
                }
                // Saved only after the whole page has been processed.
                journal.Cursor = delta.Cursor;

            } while (delta.HasMore || delta.reset);

            return;
        };

        #endregion Lambdas

        #region IJournal Members

        protected ISession Session { get; set; }
        public string JournalID { get; internal set; }
        public string Cursor { get; set; }

        #region IDisposable members

        public void Dispose()
        {
            // no-op
        }

        #endregion IDisposable members

        /// <summary>
        /// Always false; no local change monitoring is started.
        /// </summary>
        public bool StartChangeMonitoring()
        {
            // Not needed on cloud-based storage, so returning false
            return false;
        }

        public bool InitializeForPlayback()
        {
            return true;
        }

        /// <summary>
        /// Every cursor is accepted, including an empty one.
        /// </summary>
        public bool IsValidCursor(string cursor)
        {
            return true;
        }

        public AutoResetEvent PendingChangesEvent { get; internal set; }

        public AutoResetEvent NotifyChangesEvent { get; internal set; }

        public AutoResetEvent FaultedEvent { get; internal set; }

        /// <summary>
        /// The token can stop the task before it starts, and the loop also polls it between steps.
        /// </summary>
        public Task NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => 
            {
                asyncNotifyChanges(callback, this, cancellationToken);
            }, cancellationToken);
        }

        #endregion IJournal Members
    }
}
