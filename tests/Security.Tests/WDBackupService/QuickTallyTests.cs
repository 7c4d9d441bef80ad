/*
 * Tallies a volume's files by category through QuickTally, after the same SetCategoryRule request
 * the backup tests use, sent with an empty destination. Results arrive through events: AddTally
 * once per category, and OpenTally with active false when the tally ends, which sets a wait handle
 * the test blocks on. One test checks the counts and the cached replay; the other stops a tally
 * from inside its start event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WDBackupService;
using Xunit;
using Categories = WDBackupLibrary.Categories;
using CategoryTests = Security.Tests.WDBackupLibrary.CategoryTests;

namespace Security.Tests.WDBackupService
{
    /// <summary>
    /// QuickTally as the user interface's GaugeStatistics uses it: the tally rules of a volume
    /// (SetCategoryRule with no destination), then DoTally and its events.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class QuickTallyTests : IDisposable
    {
        /// <summary>
        /// The trailing separator keeps the root usable as the rule's source path, which the rule
        /// expects as a folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "tally-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly string _user = "user" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void DoTally_reports_the_files_and_bytes_of_each_category()
        {
            string home = Path.Combine(_root, "home");
            Directory.CreateDirectory(Path.Combine(home, "docs"));
            Directory.CreateDirectory(Path.Combine(_root, "tmp"));
            File.WriteAllText(Path.Combine(home, "docs", "a.doc"), "12345");
            File.WriteAllText(Path.Combine(home, "b.DOC"), "123");
            File.WriteAllText(Path.Combine(home, "c.jpg"), "1234567");
            File.WriteAllText(Path.Combine(home, "d.xyz"), "12");
            // This file lies under tmp, which CategoryRule excludes, so it must not add to the
            // Documents count.
            File.WriteAllText(Path.Combine(_root, "tmp", "e.doc"), "excluded");
            // The tally is asked for the volume, and the rule set for the user picks the folders
            // on it.
            string volume = Path.GetPathRoot(_root);
            IBackupRules rules = new BackupRules();
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("SetCategoryRule", CategoryTests.CategoryRule(_user, _root, string.Empty, Categories.All)));

            QuickTally tally = new QuickTally();
            var counts = new Dictionary<CategoryFlags, Tuple<long, long>>();
            ManualResetEvent done = new ManualResetEvent(false);
            // Each report overwrites the entry for its category, so the last report per category
            // is what the asserts see.
            tally.AddTally += (user, source, flags, files, bytes) => counts[(CategoryFlags)flags] = Tuple.Create(files, bytes);
            tally.OpenTally += (user, source, active) => { if (!active) done.Set(); };
            tally.DoTally(_user, volume);
            // Waits up to 20 seconds for the tally to finish, because DoTally returns before the
            // work is done.
            Assert.True(done.WaitOne(20000));

            // Documents: a.doc (5 bytes) plus b.DOC (3 bytes) gives 2 files and 8 bytes; e.doc is
            // left out by the temp exclusion.
            Assert.Equal(Tuple.Create(2L, 8L), counts[CategoryFlags.Documents]);
            Assert.Equal(Tuple.Create(1L, 7L), counts[CategoryFlags.Pictures]);
            Assert.Equal(Tuple.Create(1L, 2L), counts[CategoryFlags.Other]);
            // A category with no files is still reported, with zero files and zero bytes.
            Assert.Equal(Tuple.Create(0L, 0L), counts[CategoryFlags.Music]);

            // A tally already taken is reported again at once.
            counts.Clear();
            tally.DoTally(_user, volume);
            // The repeat is reported before DoTally returns, so no wait is needed: 6 entries, one
            // for each category with a count.
            Assert.Equal(6, counts.Count);
        }

        [Fact]
        public void StopTallies_stops_a_running_tally_without_a_report()
        {
            Directory.CreateDirectory(Path.Combine(_root, "home"));
            File.WriteAllText(Path.Combine(_root, "home", "a.doc"), "12345");
            IBackupRules rules = new BackupRules();
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("SetCategoryRule", CategoryTests.CategoryRule(_user, _root, string.Empty, Categories.All)));

            QuickTally tally = new QuickTally();
            int reports = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            tally.AddTally += (user, source, flags, files, bytes) => reports++;
            // Stopped as soon as it starts, before it reads the first folder.
            tally.OpenTally += (user, source, active) => { if (active) tally.StopTallies(); else done.Set(); };
            tally.DoTally(_user, Path.GetPathRoot(_root));
            Assert.True(done.WaitOne(20000));

            // No category was reported, because the tally ended before it counted anything.
            Assert.Equal(0, reports);
        }
    }
}
