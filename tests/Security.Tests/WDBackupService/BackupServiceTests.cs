/*
 * Drives the backup service's jobs end to end over the temp folders and fields of the
 * BackupFolders base. Rules are added through IBackupRules and a backup is run with
 * WDBackupManager.BackupNow. The results are then read back through statistics, the error list,
 * retrieval, and the manager's schedule and activation calls. The backup's place on the
 * destination is found by walking the single folders under the .swstor folder. One test starts the
 * service host as a separate process and reaches it over IPC remoting, then checks that a backup
 * started locally actually runs in the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Xml.Linq;
using Microsoft.Win32;
using WDBackupService;
using WDCollections;
using Xunit;
using Keys = WDBackupLibrary.BackupRules;
using SpecialFolderPath = MIVIRIO.SpecialFolderPath;

namespace Security.Tests.WDBackupService
{
    /// <summary>
    /// The backup service's jobs as 001 BackupTask and 013 QuateLix call them, over temp folders.
    /// The rules store is shared with the engine's tests, so they run in one collection.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class BackupServiceTests : Security.Tests.WDBackupLibrary.BackupFolders
    {
        public BackupServiceTests()
            : base("service-")
        {
        }

        /// <summary>
        /// Includes the source folder for the destination through IBackupRules, as the user
        /// interface's rules proxy does.
        /// </summary>
        private void IncludeSource()
        {
            IBackupRules rules = new BackupRules();
            // Three rules run in order, and each must return Success before the next one runs. The
            // first two take the source folder; the third takes the whole volume, with _source as
            // its session config path.
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                Keys.keyPath, _source, Keys.keyDestination, _destination, Keys.keyInclude, true, Keys.keyEnabled, true)));
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters(Keys.keyScheduled, true)));
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("EnableBackupByUser", Parameters(
                Keys.keySource, _volume, Keys.keyDestination, _destination, Keys.keyCategoryBackup, false, Keys.keyEnabled, true,
                Keys.keyScheduled, true, Keys.keySessionConfigPath, _source)));
        }

        /// <summary>
        /// The volume's store in the destination.
        /// </summary>
        private string VolumeStore
        {
            // The destination must hold exactly one *.swstor folder, with one folder inside it and
            // one inside that. Single throws on none or on more than one, so the layout itself is
            // checked whenever this is read.
            get { return Directory.GetDirectories(Directory.GetDirectories(Directory.GetDirectories(_destination, "*.swstor").Single()).Single()).Single(); }
        }

        /// <summary>
        /// The copy of the source folder inside the volume's store.
        /// </summary>
        private string Store
        {
            // The source's path below the volume root is appended to the volume store. For
            // example, volume C:\ and source C:\data\src give VolumeStore\data\src.
            get { return Path.Combine(VolumeStore, _source.Substring(_volume.Length)); }
        }

        [Fact]
        public void Statistics_report_the_files_backed_up_for_a_subscription()
        {
            IncludeSource();
            File.WriteAllText(Path.Combine(_source, "a.txt"), "one");
            File.WriteAllText(Path.Combine(_source, "b.txt"), "two2");
            new WDBackupManager().BackupNow(_volume, _destination);

            // The -1 values mark figures that the handler never set.
            long files = -1, bytes = -1;
            using (System.Threading.ManualResetEvent reported = new System.Threading.ManualResetEvent(false))
            using (BackupStatistics statistics = new BackupStatistics())
            {
                // The handler keeps only fffd and ffbd. The assert below expects them to be 2 and
                // 7: two files of 3 and 4 bytes.
                statistics.Statistics += (user, source, destination, initial,
                    ffbs, fffs, ffbd, fffd, dbs, dfs, dbd, dfd, mbs, mfs, mbd, mfd, vbs, vfs, vbd, vfd,
                    ubs, ufs, ubd, ufd, obs, ofs, obd, ofd, pbs, pfs, pbd, pfd, ebd, efd) =>
                {
                    files = fffd;
                    bytes = ffbd;
                    reported.Set();
                };
                statistics.Subscribe(_user, _volume, _destination);
                // The wait is capped at five seconds, so a missing event fails the test instead of
                // hanging it.
                Assert.True(reported.WaitOne(5000));
            }
            Assert.Equal(new long[] { 2, 7 }, new[] { files, bytes });
        }

        [Fact]
        public void ShouldOnBoard_until_the_user_has_a_rule()
        {
            BackupRules rules = new BackupRules();
            // A user with no rule yet should be onboarded; the rules IncludeSource adds flip the
            // answer.
            Assert.True(rules.ShouldOnBoard(_user));

            IncludeSource();

            Assert.False(rules.ShouldOnBoard(_user));
        }

        [Fact]
        public void BackupErrors_lists_a_file_that_failed()
        {
            IncludeSource();
            File.WriteAllText(Path.Combine(_source, "ok.txt"), "fine");
            string locked = Path.Combine(_source, "locked.txt");
            File.WriteAllText(locked, "busy");
            // Opening with FileShare.None keeps locked.txt unreadable while BackupNow runs, so
            // that one file fails and the rest are still backed up.
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                new WDBackupManager().BackupNow(_volume, _destination);
            }

            Assert.True(File.Exists(Path.Combine(Store, "ok.txt")));
            Assert.False(File.Exists(Path.Combine(Store, "locked.txt")));
            BackupErrors errors = new BackupErrors();
            // Exactly one error is recorded for this volume and destination, and it is read at
            // index 0.
            Assert.Equal(1u, errors.Count(_volume, _destination));
            string source, file;
            long directoryId, bytes;
            int hr;
            ulong failed;
            errors.Error(0, out source, out file, out directoryId, out bytes, out hr, out failed);
            Assert.Equal(_volume, source);
            Assert.Equal("locked.txt", file);
            Assert.NotEqual(0, hr);
            // The error holds a directory id rather than a path; GetDirectory maps that id back to
            // the source folder.
            Assert.Equal(_source, new WDBackupManager().GetDirectory(_volume, directoryId));
        }

        [Fact]
        public void Retrieve_lists_the_store_and_copies_a_file_back_with_its_times()
        {
            IncludeSource();
            string original = Path.Combine(_source, "a.txt");
            File.WriteAllText(original, "one");
            // A fixed UTC write time lets the restore be checked for carrying the time over.
            DateTime written = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(original, written);
            new WDBackupManager().BackupNow(_volume, _destination);

            Retrieve retrieve = new Retrieve();
            // The destination is opened as the session to retrieve from, since that is where the
            // backup was written.
            retrieve.SetSourceSession(_destination, _root);
            BackupStores stores = retrieve.StoresOnSource();
            // Exactly one store is expected on the destination: the one this backup made.
            Assert.Equal(1, stores.Count);
            BackupStore store = stores[0];
            // Machine names are compared without regard to case.
            Assert.Equal(Environment.MachineName, store.Machine, StringComparer.InvariantCultureIgnoreCase);

            Assert.Equal(_volume, store.Volume);
            // The store's listing of the backed-up folder is scanned for a.txt; found stays null
            // if it is absent.
            IItems items = retrieve.Items(Path.Combine(store.StorePath, _source.Substring(_volume.Length)));
            IItem found = null;
            while (items.MoveNext())
            {
                if ("a.txt" == items.Current.Name)
                {
                    found = items.Current;
                }
            }
            Assert.NotNull(found);
            Assert.Equal(3ul, found.bytes);
            // Modified is a Windows file time, so the UTC time is converted with ToFileTime before
            // the compare.
            Assert.Equal((ulong)written.ToFileTime(), found.Modified);

            string back = Path.Combine(_root, "back");
            Directory.CreateDirectory(back);
            retrieve.SetDestinationSession(back, _root);
            string target = Path.Combine(back, "restored", "a.txt");
            // The restored folder does not exist yet; Copy creates it along with the file.
            Assert.False(retrieve.DestinationFileExists(target));
            retrieve.Copy(found.FullName, target);
            Assert.True(retrieve.DestinationFileExists(target));
            Assert.Equal("one", File.ReadAllText(target));
            // The restored file keeps the last write time it had when it was backed up.
            Assert.Equal(written, File.GetLastWriteTimeUtc(target));
        }

        [Fact]
        public void A_daily_schedule_is_read_back_and_deleted()
        {
            // TASKSCHEDULER_STORE points schedule storage at a tasks.xml under the test's root. It
            // is cleared in finally so later tests do not see it.
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STORE", Path.Combine(_root, "tasks.xml"));
            try
            {
                IWDBackupManager2 manager = new WDBackupManager();
                string source = Path.Combine(_source, "my documents");
                manager.ScheduleDaily(source, _destination, 3, 30, 1);

                ushort interval, hour, minute, days, weeks;
                manager.GetSchedule(source, _destination, out interval, out hour, out minute, out days, out weeks);
                // Read back, hour is 3 and minute is 30 as given, while interval, days and weeks
                // are 0.
                Assert.Equal(new ushort[] { 0, 3, 30, 0, 0 }, new[] { interval, hour, minute, days, weeks });
                var exec = XDocument.Load(Path.Combine(_root, "tasks.xml")).Descendants("exec").Single();
                // The stored task receives source and destination as two quoted arguments, so the
                // space in my documents stays inside one argument.
                Assert.Equal("\"" + source + "\" \"" + _destination + "\"", (string)exec.Attribute("arguments"));

                manager.DeleteSchedule(source, _destination);
                _SYSTEMTIME next;
                // Once the schedule is deleted there is no next run time, and the call throws.
                Assert.Throws<InvalidOperationException>(() => manager.GetNextRunTime(source, _destination, out next));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TASKSCHEDULER_STORE", null);
            }
        }

        [Fact]
        public void Activation_is_refused_and_the_software_stays_unactivated()
        {
            IWDBackupManager2 manager = new WDBackupManager();

            // Activation with this key must be refused, and any nonzero result counts as a
            // refusal.
            Assert.NotEqual(0, manager.ActivateSoftware("ABCDE-FGHIJ-KLMNO-PQRST", "user@example.com"));

            int freeDays;
            bool trialStarted, activated;
            manager.GetActivationInfo(out freeDays, out trialStarted, out activated);
            Assert.False(activated);

            // The trial is the server's to start too: its refusal leaves the trial values as
            // they were.
            manager.StartFreeTrial();
            int freeDaysAfter;
            bool trialStartedAfter;
            manager.GetActivationInfo(out freeDaysAfter, out trialStartedAfter, out activated);
            // The three values are compared as one array, so a mismatch shows every field at once.
            Assert.Equal(new object[] { freeDays, trialStarted, false }, new object[] { freeDaysAfter, trialStartedAfter, activated });
        }

        [Fact]
        public void A_trial_not_yet_started_reports_the_days_of_the_trial_period()
        {
            // No trial values in the registry or the hive file: the trial was never started.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA\Backup", false);
            // Passing false to DeleteSubKeyTree makes a missing key no error, and File.Delete
            // ignores a missing file, so the test starts the same way from any earlier state.
            File.Delete(global::WDBackupLibrary.BackupManager.TrialHiveLocation);

            int freeDays;
            bool trialStarted, activated;
            new WDBackupManager().GetActivationInfo(out freeDays, out trialStarted, out activated);
            // With neither store present, 30 free days are reported and the trial counts as
            // neither started nor activated.
            Assert.Equal(new object[] { 30, false, false }, new object[] { freeDays, trialStarted, activated });
        }

        [Fact]
        public void BackupNow_runs_in_the_service_host_while_it_runs()
        {
            IncludeSource();
            File.WriteAllText(Path.Combine(_source, "a.txt"), "one");

            // The host runs with the tests' settings but a company of its own, so it works on a
            // copy of the rules and on manifests that this process does not hold open.
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WDBackupServiceHost.exe");
            // The test process's own config file is loaded, extended and saved beside the host
            // executable as its .config file.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "CompanyName"), new XAttribute("value", "ServiceHostTests")),
                // The host's backup pauses before each entry, so it is seen running.
                new XElement("add", new XAttribute("key", "CPUThreshold"), new XAttribute("value", "-1")),
                new XElement("add", new XAttribute("key", "ThrottleSleepTime"), new XAttribute("value", "500")));
            config.Save(host + ".config");
            // The host's data folder sits under ProgramData in a folder named for its own company.
            // The rules file is copied there so the host has rules to read, and the whole company
            // folder is removed in finally.
            string company = Path.Combine(SpecialFolderPath.ProgramData(), "ServiceHostTests");
            string data = Path.Combine(company, SpecialFolderPath.ProductName());
            Directory.CreateDirectory(data);
            // Overwrite is true so that a copy left from an earlier run is replaced.
            File.Copy(Path.Combine(SpecialFolderPath.AppDataPath(), "BackupRules.db3"), Path.Combine(data, "BackupRules.db3"), true);

            bool ranHere = false;
            // ranHere flips if this process's static BackupStatus event fires, which the test
            // expects never to happen.
            BackupStatusHandler onStatus = (destination, isActive) => ranHere = true;
            WDBackupManager.BackupStatus += onStatus;
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + host + "\"") { UseShellExecute = false, RedirectStandardInput = true });
            try
            {
                // Waits until the host answers on its channel.
                if (null == ChannelServices.GetChannel("ServiceHostTests"))
                {
                    ChannelServices.RegisterChannel(new IpcClientChannel("ServiceHostTests", new BinaryClientFormatterSinkProvider()), false);
                }
                // Activator.GetObject only builds a proxy; nothing connects until its first call
                // below.
                IWDBackupManager service = (IWDBackupManager)Activator.GetObject(typeof(IWDBackupManager), "ipc://WDBackupService-" + SpecialFolderPath.ProductName() + "/WDBackupManager");
                for (int i = 0; ; i++)
                {
                    try
                    {
                        // Only whether the call throws matters here; its result is ignored.
                        service.GetBackupStatus(_destination);
                        break;
                    }
                    catch (RemotingException) when (i < 600 && !process.HasExited)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }

                // BackupNow runs on a worker task so this thread can poll the status meanwhile.
                System.Threading.Tasks.Task backup = System.Threading.Tasks.Task.Run(() => new WDBackupManager().BackupNow(_volume, _destination));
                bool seenRunning = false;
                // Polls every 20 ms until the backup task ends; seenRunning stays true once any
                // poll has seen the backup active.
                while (!backup.Wait(20))
                {
                    seenRunning |= new WDBackupManager().GetBackupStatus(_destination);
                }

                // The backed-up file is read from the same store path that a local backup would
                // use.
                Assert.Equal("one", File.ReadAllText(Path.Combine(Store, "a.txt")));
                // ranHere staying false shows that the backup ran in the host and not in this
                // process.
                Assert.False(ranHere);
                Assert.True(seenRunning);
            }
            finally
            {
                WDBackupManager.BackupStatus -= onStatus;
                // The host is killed if it is still running and is always waited for, so it has
                // exited before the company folder is deleted.
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.WaitForExit();
                process.Dispose();
                Directory.Delete(company, true);
            }
        }
    }
}
