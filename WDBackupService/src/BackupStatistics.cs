using System;
using System.Collections.Generic;
using System.Threading;
using MIVIRIO;
using WDBackupLibrary;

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
            string key = string.Format("{0}*{1}*{2}", bstrUser, bstrSource, bstrDestination);
            lock (_subscriptions)
            {
                int index = _subscriptions.BinarySearch(key, StringComparer.InvariantCultureIgnoreCase);
                if (index < 0)
                {
                    _subscriptions.Insert(~index, key);
                }
            }
        }

        /// <summary>
        /// The first pass runs at once, every later one a second after the last, until stopped.
        /// A failing pass is logged and the loop goes on.
        /// </summary>
        private void StatisticsProc()
        {
            int timeout = 0;
            while (!_stop.WaitOne(timeout))
            {
                try
                {
                    List<string> subscriptions;
                    // Copied under the lock so the slow refresh runs on a snapshot.
                    lock (_subscriptions)
                    {
                        subscriptions = new List<string>(_subscriptions);
                    }
                    foreach (string subscription in subscriptions)
                    {
                        string[] parts = subscription.Split('*');
                        FireStatistics(parts[0], parts[1], parts[2]);
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Singleton.LogError("BackupStatistics::StatisticsProc", ex.Message);
                }
                timeout = 1000;
            }
        }

        /// <summary>
        /// The source's manifest gives the counts: found for backup to the destination (_S), on the
        /// destination (backed up, _D), and the categories whose first backup has ended.
        /// </summary>
        private void FireStatistics(string user, string source, string destination)
        {
            StatisticsHandler handler = Statistics;
            if (null == handler)
            {
                return;
            }
            BackupCategoryCounts s = SourceManifest.GetStatistics(source, user, destination, destination);
            BackupCategoryCounts d = SourceManifest.GetStatistics(source, user, destination, null);
            uint initial = SourceManifest.GetTallied(source, destination);
            handler(user, source, destination, initial,
                s.FileFolderCount.Bytes, s.FileFolderCount.Files, d.FileFolderCount.Bytes, d.FileFolderCount.Files,
                s.DocumentCount.Bytes, s.DocumentCount.Files, d.DocumentCount.Bytes, d.DocumentCount.Files,
                s.MailCount.Bytes, s.MailCount.Files, d.MailCount.Bytes, d.MailCount.Files,
                s.MovieCount.Bytes, s.MovieCount.Files, d.MovieCount.Bytes, d.MovieCount.Files,
                s.MusicCount.Bytes, s.MusicCount.Files, d.MusicCount.Bytes, d.MusicCount.Files,
                s.OtherCount.Bytes, s.OtherCount.Files, d.OtherCount.Bytes, d.OtherCount.Files,
                s.PictureCount.Bytes, s.PictureCount.Files, d.PictureCount.Bytes, d.PictureCount.Files,
                d.ErrorCount.Bytes, d.ErrorCount.Files);
        }

        /// <summary>
        /// Stops the refresh and waits up to 20 seconds for it to end.
        /// </summary>
        public void Dispose()
        {
            _stop.Set();
            _thread.Join(20000);
        }
    }
}
