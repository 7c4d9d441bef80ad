using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Security.Tests.BackupTask
{
    /// <summary>
    /// BackupTask's Main as the task scheduler starts it, on temp folders.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class BackupTaskTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "task-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private static int Run(params string[] args)
        {
            MethodInfo main = Assembly.Load("BackupTask").EntryPoint;
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void Main_backs_the_source_up_and_exits_0_or_with_the_HRESULT_of_a_missing_destination()
        {
            string source = Path.Combine(_root, "src") + Path.DirectorySeparatorChar;
            string destination = Path.Combine(_root, "dst") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(source, "a.txt"), "one");

            Assert.Equal(0, Run(source, destination));
            string store = Directory.GetDirectories(Directory.GetDirectories(Path.Combine(destination, "DALMEVIA SmartWare.swstor")).Single()).Single();
            Assert.Equal("one", File.ReadAllText(Path.Combine(store, "a.txt")));

            Assert.True(Run(source, Path.Combine(_root, "missing") + Path.DirectorySeparatorChar) < 0);
        }
    }
}
