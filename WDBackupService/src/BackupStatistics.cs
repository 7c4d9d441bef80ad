using System;
using System.Collections.Generic;
using System.Threading;
using MIVIRIO;

namespace WDBackupService
{
    /// <summary>
    /// Reports, once a second, the backup statistics of every subscribed user, source and
    /// destination through the Statistics event.
    /// </summary>
    public class BackupStatistics : IDisposable
    {
        private readonly List<string> _subscriptions = new List<string>();
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Thread _thread;

        public event StatisticsHandler Statistics;

        public BackupStatistics()
        {
            _thread = new Thread(StatisticsProc);
            _thread.IsBackground = true;
            // The refresh work yields to all other threads.
            _thread.Priority = ThreadPriority.Lowest;
            _thread.Start();
        }

        /// <summary>
        /// Adds the user, source and destination to the sorted list the refresh reports on.
        /// </summary>
        public void Subscribe(string bstrUser, string bstrSource, string bstrDestination)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The first pass runs at once, every later one a second after the last, until stopped.
        /// A failing pass is logged and the loop goes on.
        /// </summary>
        private void StatisticsProc()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The source's manifest gives the counts: on the source (tallied, _S) and on the
        /// destination (backed up, _D), and the categories whose first backup has ended.
        /// </summary>
        private void FireStatistics(string user, string source, string destination)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stops the refresh and waits up to 20 seconds for it to end.
        /// </summary>
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
