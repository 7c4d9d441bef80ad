using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MIVIRIO;
using WDBackupLibrary;

namespace WDBackupService
{
    /// <summary>
    /// Files and bytes of one category.
    /// </summary>
    public class CategoryTally
    {
        public long Files { get; private set; }

        public long Bytes { get; private set; }

        public void Add(long bytes)
        {
            // Each call is one file, whatever its size. A size of 0 still adds a file.
            Files++;
            Bytes += bytes;
        }
    }

    /// <summary>
    /// The category tally of one user's volume.
    /// </summary>
    public class VolumeTally
    {
        public readonly CategoryTally Documents = new CategoryTally();
        public readonly CategoryTally Mail = new CategoryTally();
        public readonly CategoryTally Movies = new CategoryTally();
        public readonly CategoryTally Music = new CategoryTally();
        public readonly CategoryTally Other = new CategoryTally();
        public readonly CategoryTally Pictures = new CategoryTally();
    }

    /// <summary>
    /// Counts the files of each category on a user's volume. OpenTally tells when a tally starts
    /// and ends; AddTally gives a category's files and bytes.
    /// </summary>
    public class QuickTally
    {
        // Tallies keyed by "user+volume". The dictionary is its own lock.
        private readonly Dictionary<string, VolumeTally> _volumeTallies = new Dictionary<string, VolumeTally>();
        /// <summary>
        /// The running or last tally task per key. Guarded by the lock on _volumeTallies.
        /// </summary>
        private readonly Dictionary<string, Task> _tallying = new Dictionary<string, Task>();
        /// <summary>
        /// Replaced by StopTallies, so tasks started later get a token that has not been cancelled.
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public event OpenTallyHandler OpenTally;

        public event AddTallyHandler AddTally;

        /// <summary>
        /// Reports the user's tally of the volume, one AddTally per category, always all six.
        /// A volume not tallied yet is tallied first, in the background, and reported when done.
        /// </summary>
        public void DoTally(string bstrUser, string bstrVolume)
        {
            try
            {
                // Example: user "bob", volume "C:" gives "bob+C:".
                string key = string.Format("{0}+{1}", bstrUser, bstrVolume);
                VolumeTally volumeTally;
                lock (_volumeTallies)
                {
                    _volumeTallies.TryGetValue(key, out volumeTally);
                    if (null == volumeTally)
                    {
                        Task running;
                        // A task that has ended without storing a result (stopped or failed) is
                        // started again. One still running is left alone, so each key has at most
                        // one walk.
                        if (!_tallying.TryGetValue(key, out running) || running.IsCompleted)
                        {
                            // The token is taken under the lock, so a later StopTallies is sure to
                            // cancel this task.
                            CancellationToken token = _cancel.Token;
                            // LongRunning keeps the long folder walk off the shared pool threads.
                            _tallying[key] = Task.Factory.StartNew(() => Tally(bstrUser, bstrVolume, key, token), token, TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
                        }
                        // Nothing is reported now. Tally fires AddTally itself once the walk ends.
                        return;
                    }
                }
                // Fired outside the lock, so handlers never run while holding it.
                FireAddTally(bstrUser, bstrVolume, volumeTally);
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CQuickTally::DoTally", exception.Message);
                // Logged here and still passed on to the caller.
                throw;
            }
        }

        private void FireAddTally(string user, string volume, VolumeTally volumeTally)
        {
            AddTallyHandler handler = AddTally;
            // With no handler nothing is fired. Otherwise all six calls are always made, in this
            // order.
            if (null == handler)
            {
                return;
            }
            handler(user, volume, (short)Categories.Documents, volumeTally.Documents.Files, volumeTally.Documents.Bytes);
            handler(user, volume, (short)Categories.Mail, volumeTally.Mail.Files, volumeTally.Mail.Bytes);
            handler(user, volume, (short)Categories.Movies, volumeTally.Movies.Files, volumeTally.Movies.Bytes);
            handler(user, volume, (short)Categories.Music, volumeTally.Music.Files, volumeTally.Music.Bytes);
            handler(user, volume, (short)Categories.Other, volumeTally.Other.Files, volumeTally.Other.Bytes);
            handler(user, volume, (short)Categories.Pictures, volumeTally.Pictures.Files, volumeTally.Pictures.Bytes);
        }

        private void FireOpenTally(string user, string volume, bool isActive)
        {
            OpenTallyHandler handler = OpenTally;
            if (null != handler)
            {
                handler(user, volume, isActive);
            }
        }

        /// <summary>
        /// Walks the user's category scan paths of the volume, going into the folders and counting
        /// the files the category rules include (MatchTally), each file once, in the category its
        /// name matches. A stopped tally is dropped.
        /// </summary>
        private void Tally(string user, string volume, string key, CancellationToken token)
        {
            // true here and false in the finally always come in pairs, also when the tally is
            // stopped or fails.
            FireOpenTally(user, volume, true);
            try
            {
                VolumeTally volumeTally = new VolumeTally();
                WDBackupLibrary.BackupRules rules = new WDBackupLibrary.BackupRules();
                ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(volume, string.Empty);
                // Case is ignored, so a folder reached twice in different case is walked only
                // once.
                HashSet<string> walked = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                Queue<string> folders = new Queue<string>(rules.GetCategoryTallyScanPaths(user, volume));
                while (0 < folders.Count)
                {
                    string path = folders.Dequeue();
                    // The path is marked as walked before the existence check, so a missing path
                    // is also tried only once.
                    if (!walked.Add(path) || !System.IO.Directory.Exists(path))
                    {
                        continue;
                    }
                    // A folder that cannot be read is logged and left out, as the backup's full scan does.
                    try
                    {
                        // Tokenized once per folder and reused for every file in it.
                        string[] tokens = session.Tokenize(path);
                        foreach (FileSystemInfo item in new System.IO.DirectoryInfo(path).EnumerateFileSystemInfos())
                        {
                            // Checked for every entry, so a stop ends even a large folder quickly.
                            token.ThrowIfCancellationRequested();
                            ValteFen.Functions.ItemAttributes attributes = (ValteFen.Functions.ItemAttributes)(uint)item.Attributes;
                            if (item is System.IO.DirectoryInfo)
                            {
                                // Folders are matched and queued with a trailing separator and an
                                // empty name. Files are matched by their parent path plus their
                                // name.
                                string folder = item.FullName + System.IO.Path.DirectorySeparatorChar;
                                if (IsIncluded(rules.MatchTally(session, folder, session.Tokenize(folder), string.Empty, attributes, true)))
                                {
                                    // Only included folders are gone into. Nothing below an
                                    // excluded folder is counted.
                                    folders.Enqueue(folder);
                                }
                            }
                            else if (IsIncluded(rules.MatchTally(session, path, tokens, item.Name, attributes, true)))
                            {
                                // The cast holds because directories took the branch above.
                                AddToTally(volumeTally, WDBackupLibrary.BackupRules.MatchCategories(item.Name), ((System.IO.FileInfo)item).Length);
                            }
                        }
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        EventLogger.Singleton.LogError("CQuickTally::Tally", string.Format("{0} - {1}", path, exception.Message));
                    }
                }
                // Stored only after the whole walk, so a stopped or failed tally never caches a
                // partial count.
                lock (_volumeTallies)
                {
                    _volumeTallies[key] = volumeTally;
                }
                FireAddTally(user, volume, volumeTally);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                EventLogger.Singleton.LogError("CQuickTally::Tally", exception.Message);
            }
            finally
            {
                FireOpenTally(user, volume, false);
            }
        }

        private static bool IsIncluded(Result result)
        {
            // Every other result leaves the item out of the tally.
            return Result.IncludedImplicit == result || Result.IncludedExplicit == result;
        }

        /// <summary>
        /// The categories are bits: one file can count toward several categories.
        /// </summary>
        private static void AddToTally(VolumeTally volumeTally, Categories categories, long size)
        {
            if ((categories & Categories.Documents) != 0)
            {
                volumeTally.Documents.Add(size);
            }
            if ((categories & Categories.Mail) != 0)
            {
                volumeTally.Mail.Add(size);
            }
            if ((categories & Categories.Movies) != 0)
            {
                volumeTally.Movies.Add(size);
            }
            if ((categories & Categories.Music) != 0)
            {
                volumeTally.Music.Add(size);
            }
            if ((categories & Categories.Other) != 0)
            {
                volumeTally.Other.Add(size);
            }
            if ((categories & Categories.Pictures) != 0)
            {
                volumeTally.Pictures.Add(size);
            }
        }

        /// <summary>
        /// Stops every running tally.
        /// </summary>
        public void StopTallies()
        {
            // Done under the lock, so DoTally cannot start a task with the old token after the
            // cancel.
            lock (_volumeTallies)
            {
                _cancel.Cancel();
                _cancel = new CancellationTokenSource();
                // Cleared so the next DoTally starts anew, even while a cancelled task is still
                // ending. Cached tallies are kept.
                _tallying.Clear();
            }
        }
    }
}
