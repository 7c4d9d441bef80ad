/*
 * Runs BackupTask's entry point in this process, the way the task scheduler would, after storing
 * the backup rules the user interface would set. It then checks that the files landed under the
 * destination's store, that no backup is still running, and that a destination that does not exist
 * gives an HRESULT exit code. Each test gets its own temporary root.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using WDBackupService;
using WDCollections;
using Xunit;
using Keys = WDBackupLibrary.BackupRules;

namespace Security.Tests.BackupTask
{
    /// <summary>
    /// BackupTask's Main as the task scheduler starts it, on temp folders.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class BackupTaskTests : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets a fresh folder; Dispose
        /// deletes it recursively, and the test creates it before anything else.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "task-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Pairs alternate key and value, such as (keyPath, source, keyInclude, true), so their
        /// count must be even. The current user's name is always added first, so every rule sees a
        /// user.
        /// </summary>
        private static WDDictionary Parameters(params object[] pairs)
        {
            WDDictionary dictionary = new WDDictionary();
            dictionary.Add(Keys.keyUser, Environment.UserName);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                dictionary.Add((string)pairs[i], pairs[i + 1]);
            }
            return dictionary;
        }

        private static int Run(params string[] args)
        {
            // The args array is wrapped in an object[] so that Main receives it as its one
            // string[] parameter. The cast assumes Main returns int, the process exit code.
            MethodInfo main = Assembly.Load("BackupTask").EntryPoint;
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void Main_backs_the_source_up_and_exits_0_or_with_the_HRESULT_of_a_missing_destination()
        {
            // The trailing separators give folder-style paths. For example, "/tmp/task-ab/src/" on
            // the root "/" gives "tmp/task-ab/src/" as the relative path used below.
            string source = Path.Combine(_root, "src") + Path.DirectorySeparatorChar;
            string destination = Path.Combine(_root, "dst") + Path.DirectorySeparatorChar;
            string volume = Path.GetPathRoot(source);
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "one");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "bee");
            // The rules the user interface sets for a scheduled backup of the folder.
            IBackupRules rules = new BackupRules();
            // The order follows the interface: the folder rule is cached, applied as scheduled,
            // and then backup of the volume is enabled with the source folder as the session
            // configuration path.
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                Keys.keyPath, source, Keys.keyDestination, destination, Keys.keyInclude, true, Keys.keyEnabled, true)));
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters(Keys.keyScheduled, true)));
            Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("EnableBackupByUser", Parameters(
                Keys.keySource, volume, Keys.keyDestination, destination, Keys.keyCategoryBackup, false,
                Keys.keyEnabled, true, Keys.keyScheduled, true, Keys.keySessionConfigPath, source)));

            Assert.Equal(0, Run(volume, destination));
            // Each Single throws unless there is exactly one match. This checks the layout of one
            // *.swstor folder holding one folder, which holds one store folder.
            string store = Directory.GetDirectories(Directory.GetDirectories(Directory.GetDirectories(destination, "*.swstor").Single()).Single()).Single();
            // Inside the store, files keep their paths relative to the volume root.
            Assert.Equal("one", File.ReadAllText(Path.Combine(store, source.Substring(volume.Length), "a.txt")));
            Assert.Equal("bee", File.ReadAllText(Path.Combine(store, source.Substring(volume.Length), "sub", "b.txt")));
            // The backup has ended when Main returns.
            Assert.False(new WDBackupManager().GetBackupStatus(destination));

            // HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND)
            Assert.Equal(unchecked((int)0x80070003), Run(volume, Path.Combine(_root, "missing") + Path.DirectorySeparatorChar));
        }
    }
}
