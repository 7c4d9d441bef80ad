using System;
using System.IO;
using System.Linq;
using System.Threading;
using WDBackupLibrary;
using WDCollections;
using Xunit;
using ItemAttributes = ValteFen.Functions.ItemAttributes;

namespace Security.Tests.WDBackupLibrary
{
    /// <summary>
    /// The engine over temp folders: rules and backups through BackupManager.OnBackupNow. A
    /// backup source is a volume (here the root of the temp folder) and the rules pick the
    /// folders on it; each test uses its own folders and destination.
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
        public void A_folder_rule_replaces_a_pending_file_rule_below_it()
        {
            BackupRules rules = new BackupRules();
            Assert.Equal(Result.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyFile, "skip.txt", BackupRules.keyDestination, _destination,
                BackupRules.keyInclude, false, BackupRules.keyEnabled, true)));
            IncludeSource(rules);

            Assert.NotEqual(Result.ExcludedExplicit, rules.ExecuteRule("IsIncludedByUser", Parameters(
                BackupRules.keyPath, _source, BackupRules.keyFile, "skip.txt", BackupRules.keyDestination, _destination,
                BackupRules.keyAttributes, ItemAttributes.Normal)));
        }

        [Fact]
        public void OnBackupNow_keeps_versions_up_to_MaxVersions()
        {
            ushort maxVersions = BackupManager.MaxVersions;
            try
            {
                BackupManager.MaxVersions = 2;
                IncludeSource(new BackupRules());
                // The second file has the name of the folder it is in.
                string[] names = { "a.txt", "src" };
                foreach (string name in names) File.WriteAllText(Path.Combine(_source, name), "one");
                BackupManager.OnBackupNow(_source, _destination);

                // Two more changes: the first old copy becomes a version, the second pushes it out.
                foreach (string text in new[] { "two", "three" })
                {
                    foreach (string name in names)
                    {
                        File.WriteAllText(Path.Combine(_source, name), text);
                        File.SetLastWriteTimeUtc(Path.Combine(_source, name), DateTime.UtcNow.AddMinutes(text.Length));
                    }
                    BackupManager.OnBackupNow(_source, _destination);
                }

                Assert.Equal("three", File.ReadAllText(Path.Combine(Store, "a.txt")));
                string[] versions = Directory.GetFiles(Store, "a@*.txt");
                Assert.Equal("two", File.ReadAllText(Assert.Single(versions)));
                Assert.Equal("three", File.ReadAllText(Path.Combine(Store, "src")));
                Assert.Equal("two", File.ReadAllText(Assert.Single(Directory.GetFiles(Store, "src@*"))));
            }
            finally
            {
                BackupManager.MaxVersions = maxVersions;
            }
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
    }
}
