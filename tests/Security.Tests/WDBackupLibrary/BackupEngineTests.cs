using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using WDBackupLibrary;
using WDBackupLibrary.Scheduler;
using WDCollections;
using Xunit;
using ItemAttributes = ValteFen.Functions.ItemAttributes;

namespace Security.Tests.WDBackupLibrary
{
    /// <summary>
    /// The engine over temp folders: rules, backups through BackupManager.OnBackupNow and the
    /// scheduler. A backup source is a volume (here the root of the temp folder) and the rules
    /// pick the folders on it; each test uses its own folders and destination.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class BackupEngineTests : BackupFolders
    {
        public BackupEngineTests()
            : base("engine-")
        {
        }

        /// <summary>
        /// Includes the source folder for the destination and enables the file and folder backup
        /// as a scheduled one, the way the user interface does.
        /// </summary>
        private void IncludeSource(BackupRules rules, bool scheduled = true, bool enabled = true)
        {
            Assert.Equal(Result.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyDestination, _destination,
                BackupRules.keyInclude, true, BackupRules.keyEnabled, true)));
            Assert.Equal(Result.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters(BackupRules.keyScheduled, scheduled)));
            Assert.Equal(Result.Success, rules.ExecuteRule("EnableBackupByUser", Parameters(
                BackupRules.keySource, _volume, BackupRules.keyDestination, _destination,
                BackupRules.keyCategoryBackup, false, BackupRules.keyEnabled, enabled, BackupRules.keyScheduled, scheduled,
                BackupRules.keySessionConfigPath, _source)));
        }

        /// <summary>
        /// The copy of the source folder inside the destination's store.
        /// </summary>
        private string Store
        {
            get
            {
                string store = Directory.GetDirectories(Directory.GetDirectories(Directory.GetDirectories(_destination, "*.swstor").Single()).Single()).Single();
                return Path.Combine(store, _source.Substring(_volume.Length));
            }
        }

        [Fact]
        public void ExecuteRule_sets_rules_and_reads_them_back()
        {
            BackupRules rules = new BackupRules();
            IncludeSource(rules);

            Assert.Equal(Result.Enabled, rules.ExecuteRule("IsBackupEnabledByUser", Parameters(
                BackupRules.keySource, _volume, BackupRules.keyDestination, _destination, BackupRules.keyCategoryBackup, false)));
            Assert.Equal(Result.Disabled, rules.ExecuteRule("IsBackupEnabledByUser", Parameters(
                BackupRules.keySource, _volume, BackupRules.keyDestination, _destination, BackupRules.keyCategoryBackup, true)));

            // A file excluded below the included folder.
            Assert.Equal(Result.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyFile, "skip.txt", BackupRules.keyDestination, _destination,
                BackupRules.keyInclude, false, BackupRules.keyEnabled, true)));
            Assert.Equal(Result.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters()));

            Assert.Equal(Result.IncludedExplicit, rules.ExecuteRule("IsIncludedByUser", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyDestination, _destination,
                BackupRules.keyAttributes, ItemAttributes.Directory)));
            Assert.Equal(Result.ExcludedExplicit, rules.ExecuteRule("IsIncludedByUser", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyFile, "skip.txt", BackupRules.keyDestination, _destination,
                BackupRules.keyAttributes, ItemAttributes.Normal)));

            string folder = _root + Path.DirectorySeparatorChar;
            Assert.Equal(Result.Success, rules.ExecuteRule("SetCategoryRule", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyDestination, _destination,
                BackupRules.keyInclude, true, BackupRules.keyIncludeSubDirectories, true, BackupRules.keyScheduled, true,
                BackupRules.keyIncludedCategories, Categories.Documents | Categories.Pictures,
                BackupRules.keyFolderCurrentUser, folder, BackupRules.keyFolderApplicationData, folder,
                BackupRules.keyFolderLocalApplicationData, folder, BackupRules.keyFolderProgramFiles, folder,
                BackupRules.keyFolderSystemRoot, folder, BackupRules.keyFolderUsers, folder,
                BackupRules.keyFolderLocalTemp, folder, BackupRules.keyFolderRootTemp, folder,
                BackupRules.keyFolderProgramData, folder, BackupRules.keyFolderPublic, folder,
                BackupRules.keyFolderInternetCache, folder)));
            Assert.Equal(Result.IncludedExplicit, rules.ExecuteRule("IsCategoryIncludedByUser", Parameters(
                BackupRules.keySource, _volume, BackupRules.keyDestination, _destination, BackupRules.keyCategory, Categories.Pictures)));
            Assert.Equal(Result.ExcludedExplicit, rules.ExecuteRule("IsCategoryIncludedByUser", Parameters(
                BackupRules.keySource, _volume, BackupRules.keyDestination, _destination, BackupRules.keyCategory, Categories.Music)));
        }

        [Fact]
        public void OnBackupNow_copies_the_tree_then_keeps_versions_up_to_MaxVersions()
        {
            ushort maxVersions = BackupManager.MaxVersions;
            try
            {
                BackupManager.MaxVersions = 2;
                IncludeSource(new BackupRules());
                Directory.CreateDirectory(Path.Combine(_source, "sub"));
                File.WriteAllText(Path.Combine(_source, "a.txt"), "one");
                File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "bee");

                BackupManager.OnBackupNow(_source, _destination);

                Assert.Equal("one", File.ReadAllText(Path.Combine(Store, "a.txt")));
                Assert.Equal("bee", File.ReadAllText(Path.Combine(Store, "sub", "b.txt")));

                // Two more changes: the first old copy becomes a version, the second pushes it out.
                foreach (string text in new[] { "two", "three" })
                {
                    File.WriteAllText(Path.Combine(_source, "a.txt"), text);
                    File.SetLastWriteTimeUtc(Path.Combine(_source, "a.txt"), DateTime.UtcNow.AddMinutes(text.Length));
                    BackupManager.OnBackupNow(_source, _destination);
                }

                Assert.Equal("three", File.ReadAllText(Path.Combine(Store, "a.txt")));
                string[] versions = Directory.GetFiles(Store, "a@*.txt");
                Assert.Equal("two", File.ReadAllText(Assert.Single(versions)));
            }
            finally
            {
                BackupManager.MaxVersions = maxVersions;
            }
        }

        [Fact]
        public void OnBackupNow_records_an_unreadable_file_as_an_error()
        {
            IncludeSource(new BackupRules());
            File.WriteAllText(Path.Combine(_source, "ok.txt"), "fine");
            string locked = Path.Combine(_source, "locked.txt");
            File.WriteAllText(locked, "busy");

            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                BackupManager.OnBackupNow(_source, _destination);
            }

            Assert.True(File.Exists(Path.Combine(Store, "ok.txt")));
            Assert.False(File.Exists(Path.Combine(Store, "locked.txt")));
            DataTable table = null;
            SourceManifest.GetErrors(_volume, _destination, ref table, 0);
            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal("locked.txt", SourceManifest.GetBackupErrorItem(_volume, Convert.ToInt64(row["FileID"])).Name);
        }

        [Fact]
        public void Main_runs_the_continuous_backup_of_an_unscheduled_pair_until_the_exit_event()
        {
            IncludeSource(new BackupRules(), false);
            File.WriteAllText(Path.Combine(_source, "c.txt"), "continuous");
            ManualResetEvent exit = new ManualResetEvent(false);
            Thread service = new Thread(() => new BackupManager().Main(exit));
            service.Start();
            try
            {
                for (int i = 0; i < 100 && 0 == Directory.GetFiles(_destination, "c.txt", SearchOption.AllDirectories).Length; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal("continuous", File.ReadAllText(Path.Combine(Store, "c.txt")));
            }
            finally
            {
                exit.Set();
                Assert.True(service.Join(20000));
                // The pair is switched off, so no later service loop looks for this destination.
                IncludeSource(new BackupRules(), false, false);
            }
        }

        [Fact]
        public void ScheduleDaily_is_read_back_with_its_next_run_and_deleted()
        {
            string store = Path.Combine(_root, "tasks.xml");
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STORE", store);
            try
            {
                BackupScheduler.ScheduleDaily(_source, _destination, new DateTime(2000, 1, 1, 3, 30, 0), 1);

                ushort interval, hour, minute, days, weeks;
                BackupScheduler.GetSchedule(_source, _destination, out interval, out hour, out minute, out days, out weeks);
                Assert.Equal(new ushort[] { 0, 3, 30, 0, 0 }, new[] { interval, hour, minute, days, weeks });

                DateTime next = BackupScheduler.GetNextRunTime(_source, _destination);
                DateTime today = DateTime.Today.AddHours(3).AddMinutes(30);
                Assert.Equal(today > DateTime.Now ? today : today.AddDays(1), next);

                BackupScheduler.DeleteSchedule(_source, _destination);
                Assert.Throws<InvalidOperationException>(() => BackupScheduler.GetNextRunTime(_source, _destination));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TASKSCHEDULER_STORE", null);
            }
        }
    }
}
