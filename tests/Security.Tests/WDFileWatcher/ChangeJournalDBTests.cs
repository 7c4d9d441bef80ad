/*
 * Stores a volume's file ids with their parent ids and names in a SQLite file, and rebuilds paths
 * from them. The test subclass swaps in a connection to a temp file and builds the tables itself.
 * The test then adds, changes and deletes entries and reads the paths back.
 */
using System;
using System.IO;
using WDFileWatcher;
using Xunit;

namespace Security.Tests.WDFileWatcher
{
    public class ChangeJournalDBTests : IDisposable
    {
        /// <summary>
        /// A volume's database in a temporary file instead of the application data folder.
        /// </summary>
        private class TempChangeJournalDB : ChangeJournalDB
        {
            /// <summary>
            /// The volume name passed to the base is fixed, because the connection set below
            /// decides where the data goes.
            /// </summary>
            public TempChangeJournalDB(string file)
                : base("C:\\")
            {
                _connection = new SQLiteConnection(string.Format("Data Source = {0}", file));
                _connection.Open();
                // Create must run after the connection is open, so that the tables exist before
                // the test calls Open.
                Create();
            }
        }

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ChangeJournalDBTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static USNInfo Entry(long frn, long pfrn, string name)
        {
            USNInfo info = new USNInfo();
            info.frn = frn;
            info.pfrn = pfrn;
            info.name = name;
            return info;
        }

        [Fact]
        public void MapsFileIdsToPaths()
        {
            using (ChangeJournalDB db = new TempChangeJournalDB(Path.Combine(_folder, "C.cj.db3")))
            {
                db.Open();
                Assert.True(db.Add(Entry(5, 1, "Users")));
                Assert.True(db.Add(Entry(7, 5, "Docs")));
                Assert.True(db.Add(Entry(9, 7, "a.txt")));

                // The path is built by following parent ids up from 9 to 7 to 5; parent 1 is not
                // stored, so it ends the walk. Every part, the file included, ends with a
                // backslash.
                Assert.Equal("Users\\Docs\\a.txt\\", db.GetPath(9));
                Assert.Equal("Users\\Docs\\", db.GetPath(7));
                // An id that is not stored gives an empty string, not an exception.
                Assert.Equal(string.Empty, db.GetPath(42));

                // A file id is stored once.
                Assert.False(db.Add(Entry(7, 5, "Other")));

                // Renaming the parent changes the paths of everything under it, since paths are
                // rebuilt on each call.
                Assert.True(db.Change(Entry(5, 1, "Home")));
                Assert.Equal("Home\\Docs\\", db.GetPath(7));

                Assert.True(db.Delete(7));
                Assert.Equal(string.Empty, db.GetPath(7));
                // With its parent gone, the walk from 9 stops at once, so only the file's own name
                // is left.
                Assert.Equal("a.txt\\", db.GetPath(9));
            }
        }
    }
}
