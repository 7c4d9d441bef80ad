using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ValteFen.Factories;
using ValteFen.Functions;
using Xunit;

namespace Security.Tests.ValteFenWin32
{
    /// <summary>
    /// A local session as the engine gets it: SessionFactory loads the plug-in from Plugins.
    /// </summary>
    public class Win32SessionTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "win32-" + Guid.NewGuid().ToString("N"));
        private readonly ISession _session;

        public Win32SessionTests()
        {
            Directory.CreateDirectory(_root);
            _session = SessionFactory.GetSession(_root, "");
        }

        public void Dispose()
        {
            _session.Dispose();
            Directory.Delete(_root, true);
        }

        private static void Write(IFile file, string text, bool overwrite = false)
        {
            using (var stream = file.OpenWrite(overwrite))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, bytes.Length);
            }
        }

        private static string Read(IFile file)
        {
            using (var stream = file.OpenRead())
            {
                var buffer = new byte[4096];
                return Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, buffer.Length));
            }
        }

        [Fact]
        public void CreatesFoldersAndWritesAndReadsAFileWithItsSizeAndTimes()
        {
            var sub = _session.Folder.Folder("a").Folder("b");
            Assert.False(sub.Exists);
            sub.Create();
            Assert.True(Directory.Exists(Path.Combine(_root, "a", "b")));
            Assert.Equal(ItemAttributes.Directory, sub.Attributes & ItemAttributes.Directory);

            var file = sub.File("note.txt");
            Write(file, "hello");
            Assert.Equal("hello", Read(file));
            Assert.Equal(5UL, file.Size);

            var written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            file.LastWriteTimeUTC = written;
            Assert.Equal(written, file.LastWriteTimeUTC);
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(_root, "a", "b", "note.txt")));

            // A rooted name opens the same file, inside a folder for its parent path.
            var rooted = _session.Folder.File(_session.CombinePath(sub.FullName, "note.txt"));
            Assert.Equal(file.FullName, rooted.FullName);
            Assert.Equal(sub.FullName, rooted.Parent.FullName);
        }

        [Fact]
        public void ListsItemsByKindAndPattern()
        {
            _session.Folder.Folder("dir").Create();
            Write(_session.Folder.File("one.txt"), "1");
            Write(_session.Folder.File("two.log"), "22");

            var files = _session.Folder.Items(FilterBy.Files, "*.txt").ToList();
            Assert.Equal(new[] { "one.txt" }, files.Select(i => i.Name));
            Assert.IsAssignableFrom<IFile>(files[0]);
            Assert.Equal(new[] { "dir" }, _session.Folder.Items(FilterBy.Folder).Select(i => i.Name));
            Assert.Equal(3, _session.Folder.Items().Count());

            // Wildcards only: a name's own parentheses match themselves.
            Write(_session.Folder.File("report (1)@v1.doc"), "x");
            Write(_session.Folder.File("report 1@v1.doc"), "x");
            Assert.Equal(new[] { "report (1)@v1.doc" }, _session.Folder.Items(FilterBy.Files, "report (1)@*.doc").Select(i => i.Name));
        }

        [Fact]
        public void CopiesMovesAndDeletesFiles()
        {
            var source = _session.Folder.File("source.txt");
            Write(source, "content");
            var copy = _session.Folder.Folder("backup").File("copy.txt");
            _session.Folder.Folder("backup").Create();
            copy.CopyAsync(source, CancellationToken.None).Wait();
            Assert.Equal("content", Read(copy));

            // Without overwrite an existing destination refuses the copy and the move with
            // ERROR_ALREADY_EXISTS, and keeps its content.
            const int alreadyExists = unchecked((int)0x800700B7);
            Assert.Equal(alreadyExists, Assert.ThrowsAny<Exception>(() => copy.Copy(source)).GetBaseException().HResult);
            Assert.Equal("content", Read(copy));
            var moved = _session.Folder.File("moved.txt");
            Write(moved, "old");
            Assert.Equal(alreadyExists, Assert.ThrowsAny<Exception>(() => copy.Move(moved.FullName, false)).HResult);
            copy.Move(moved.FullName, true);
            Assert.False(copy.Exists);
            Assert.Equal("content", Read(moved));

            moved.Delete();
            Assert.False(_session.Exists(moved.FullName));
            _session.Folder.Folder("backup").Delete();
            Assert.False(_session.Folder.Folder("backup").Exists);
        }

        [Fact]
        public void MissingAndBlacklistedPaths()
        {
            var missing = _session.Folder.File("missing.txt");
            Assert.Throws<FileNotFoundException>(() => missing.OpenRead());
            Assert.Equal(ItemAttributes.All, _session.GetAttributes(missing.FullName));

            var temp = _session.Folder.File("work.tmp");
            Write(temp, "x");
            Assert.True(temp.IsBlacklisted);
            var kept = _session.Folder.File("work.txt");
            Write(kept, "x");
            Assert.False(kept.IsBlacklisted);
        }

        [Fact]
        public void SnapshotClosesAfterReadingAFileInASubfolder()
        {
            Directory.CreateDirectory(Path.Combine(_root, "a", "b"));
            var path = Path.Combine(_root, "a", "b", "note.txt");
            File.WriteAllText(path, "hello");
            using (var vss = _session.Snapshot(false))
            {
                Assert.Equal("hello", Read(vss.Folder("/a/b").File("note.txt")));
            }
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void PathsAndCapacity()
        {
            Assert.Equal(new[] { "C:", "a", "b.txt" }, _session.Tokenize(@"C:\a\b.txt"));
            Assert.Equal(new[] { "", "tmp", "a" }, _session.Tokenize("/tmp/a/"));
            Assert.True(_session.IsPathRooted(@"\\server\share\x"));
            Assert.False(_session.IsPathRooted("a/b"));

            Assert.True(_session.StorageInfo.TotalCapacity > 0);
            Assert.True(_session.StorageInfo.FreeCapacity <= _session.StorageInfo.TotalCapacity);
        }
    }
}
