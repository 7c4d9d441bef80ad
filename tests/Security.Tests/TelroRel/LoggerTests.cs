using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using TelroRel;
using Xunit;

namespace Security.Tests.TelroRel
{
    public class LoggerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "telrorel-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A failed delete is swallowed so that teardown never fails a test.
            try { Directory.Delete(_dir, true); }
            catch { }
        }

        [Fact]
        public void WritesTextLog()
        {
            var logger = new Logger(LogType.TXT, "Company", "App", "app.txt", _dir);
            logger.Log("first entry", "Tests.Run");
            logger.LogWarning("second entry");
            logger.LogError("third entry", "", new InvalidOperationException("broken"));
            logger.FlushLog();

            // The logger is never closed, so the file is read with ReadWrite sharing.
            var lines = ReadShared(Path.Combine(_dir, "app.txt"));
            Assert.Contains("Severity=INFORMATION Message=first entry Location=Tests.Run", lines);
            Assert.Contains("Severity=WARNING Message=second entry", lines);
            Assert.Contains("Severity=ERROR Message=third entry", lines);
            Assert.Contains("broken", lines);
        }

        [Fact]
        public void WritesXmlLog()
        {
            var logger = new Logger(LogType.XML, "Company", "App", "app.xml", _dir);
            // The angle brackets must come back intact from the attribute.
            logger.Log("first <entry>", "Tests.Run");
            logger.LogWarning("second entry");
            logger.LogError("third entry");
            logger.FlushLog();

            var doc = new XmlDocument();
            doc.LoadXml(ReadShared(Path.Combine(_dir, "app.xml")));
            var entries = doc.SelectNodes("/Logger/LogEntry").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "INFORMATION", "WARNING", "ERROR" }, entries.Select(e => e.GetAttribute("Severity")));
            Assert.Equal("first <entry>", entries[0].GetAttribute("Message"));
            Assert.Equal("Tests.Run", entries[0].GetAttribute("Location"));
        }

        [Fact]
        public void WritesEventLogAndNothingForNull()
        {
            var eventDir = Path.Combine(_dir, "events");
            var old = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            // Mono's local event log keeps its entries under this folder. The old value is
            // restored in the finally block for the tests that follow.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventDir);
            try
            {
                // A source unique to this run lets Single find only this entry.
                var source = "TelroRelTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var logger = new Logger(LogType.EVENT, "Company", source);
                logger.LogWarning("disk nearly full");

                using (var log = new EventLog("Application"))
                {
                    var entry = log.Entries.Cast<EventLogEntry>().Single(e => e.Source == source);
                    Assert.Equal("disk nearly full", entry.Message);
                    Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", old);
            }

            // A NULL logger writes no file, even after a flush.
            var nullLogger = new Logger(LogType.NULL, "Company", "App", "null.txt", _dir);
            nullLogger.Log("dropped");
            nullLogger.FlushLog();
            Assert.False(File.Exists(Path.Combine(_dir, "null.txt")));
        }

        [Fact]
        public void RotatesTextLogPastItsSize()
        {
            // Each line carries more than 1 KiB, so 2100 of them put over 2 MiB in the file. After
            // the flush, "after rotation" goes to a new big.txt, and exactly one big-*.txt keeps
            // the old content.
            var logger = new Logger(LogType.TXT, "Company", "App", "big.txt", _dir, 1);
            var line = new string('x', 1023);
            for (int i = 0; i < 2100; ++i)
                logger.Log(line);
            logger.FlushLog();
            logger.Log("after rotation");
            logger.FlushLog();

            var rotated = Directory.GetFiles(_dir, "big-*.txt");
            Assert.Single(rotated);
            Assert.True(new FileInfo(rotated[0]).Length > 2 * 1024 * 1024);
            Assert.Contains("after rotation", ReadShared(Path.Combine(_dir, "big.txt")));
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
