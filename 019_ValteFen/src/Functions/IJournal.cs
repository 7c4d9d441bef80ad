using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    /// <summary>
    /// The change journal of a session. Cursor is where playback starts; NotifyChanges plays the
    /// changes since the cursor to the handler and moves the cursor on.
    /// </summary>
    public interface IJournal : IDisposable
    {
        string JournalID { get; }

        string Cursor { get; set; }

        bool StartChangeMonitoring();

        bool InitializeForPlayback();

        bool IsValidCursor(string cursor);

        AutoResetEvent PendingChangesEvent { get; }

        AutoResetEvent NotifyChangesEvent { get; }

        AutoResetEvent FaultedEvent { get; }

        Task NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken);
    }
}
