using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MIVIRIO;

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
            throw new NotImplementedException();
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
        private readonly Dictionary<string, Task> _tallying = new Dictionary<string, Task>();
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public event OpenTallyHandler OpenTally;

        public event AddTallyHandler AddTally;

        /// <summary>
        /// Reports the user's tally of the volume, one AddTally per category, always all six.
        /// A volume not tallied yet is tallied first, in the background, and reported when done.
        /// </summary>
        public void DoTally(string bstrUser, string bstrVolume)
        {
            throw new NotImplementedException();
        }

        private void FireAddTally(string user, string volume, VolumeTally volumeTally)
        {
            throw new NotImplementedException();
        }

        private void FireOpenTally(string user, string volume, bool isActive)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Walks the user's category scan paths of the volume and adds each file to the category
        /// its name matches. A stopped tally is dropped.
        /// </summary>
        private void Tally(string user, string volume, string key, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The categories are bits: one file can count toward several categories.
        /// </summary>
        private static void AddToTally(VolumeTally volumeTally, int categories, long size)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stops every running tally.
        /// </summary>
        public void StopTallies()
        {
            throw new NotImplementedException();
        }
    }
}
