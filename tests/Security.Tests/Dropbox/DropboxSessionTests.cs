/*
 * Runs a Dropbox session from SessionFactory against local folders. Each test builds a fresh temp
 * tree with an Account folder and a config folder, and SignIn points the session's configuration
 * at the account. The tests then check two directions through the session's folder, file and
 * journal objects: changes made through the session show up on disk, and files written to disk
 * show up through the session. Every session path starts at the \dropbox\ root and uses
 * backslashes, and folder names end in a backslash. Dispose frees the session before it removes
 * the temp tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Factories;
using ValteFen.Functions;
using Xunit;

namespace Security.Tests.Dropbox
{
    /// <summary>
    /// A Dropbox account from SessionFactory, whose stand-in account is a temp folder named by the
    /// session configuration's DropboxAccountFolder.
    /// </summary>
    public class DropboxSessionTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps each test's tree apart, since xUnit builds a new
        /// instance for every test.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "dropbox-" + Guid.NewGuid().ToString("N"));
        private readonly string _account;
        private readonly ISessionAuthentication _session;

        public DropboxSessionTests()
        {
            _account = Directory.CreateDirectory(Path.Combine(_temp, "Account")).FullName;
            Directory.CreateDirectory(Path.Combine(_temp, "config"));
            // The session name joins a fresh GUID with the \dropbox\ root that the paths asserted
            // below start with. The cast to ISessionAuthentication gives access to Authorize and
            // SessionConfiguration.
            _session = (ISessionAuthentication)SessionFactory.GetSession("dropbox:" + Guid.NewGuid().ToString("D") + "\\dropbox\\", Path.Combine(_temp, "config"));
        }

        public void Dispose()
        {
            // The session is disposed first, then one recursive delete removes both the account
            // and the config folders.
            _session.Dispose();
            Directory.Delete(_temp, true);
        }

        private void SignIn()
        {
            // Adding DropboxAccountFolder before Authorize ties the session to _account. A test
            // that does not call SignIn sees the signed-out state, as
            // HasNoStorageInfoWhileSignedOut checks.
            _session.SessionConfiguration.AppSettings.Settings.Add("DropboxAccountFolder", _account);
            _session.Authorize(null, null);
        }

        private static byte[] ReadAll(IStream stream)
        {
            var result = new MemoryStream();
            // A 3-byte buffer makes Read run several times: 10 bytes come back as 3, 3, 3 and 1,
            // then a read of 0 ends the loop. That covers both partial reads and the end of the
            // stream.
            var buffer = new byte[3];
            int count;
            while ((count = stream.Read(buffer, buffer.Length)) > 0)
            {
                result.Write(buffer, 0, count);
            }
            return result.ToArray();
        }

        [Fact]
        public void HasNoStorageInfoWhileSignedOut()
        {
            // StorageInfo stays null until SignIn authorizes the session, and is set afterwards.
            Assert.Null(_session.StorageInfo);

            SignIn();

            Assert.NotNull(_session.StorageInfo);
        }

        [Fact]
        public void CreatesAFolderAndUploadsAFileInChunksThenReadsItBack()
        {
            SignIn();
            // The bytes are 0 to 9, so a chunk written out of order or lost would change the
            // content compared below.
            var data = Enumerable.Range(0, 10).Select(i => (byte)i).ToArray();

            var docs = _session.Folder.Folder("docs");
            docs.Create();
            var file = docs.File("a.txt");
            using (var output = file.OpenWrite())
            {
                // Four bytes a chunk: three chunks, then the commit.
                output.Write(new dotNetStream(new MemoryStream(data)), 4, CancellationToken.None);
            }

            // FullName is the root, the folder and the name joined together: \dropbox\ + docs\ +
            // a.txt.
            Assert.Equal("\\dropbox\\docs\\a.txt", file.FullName);
            // The uploaded bytes land in the account folder under the same relative path.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_account, "docs", "a.txt")));
            // The file is looked up afresh by its full path, so the size of 10 comes from the
            // session rather than from the object that wrote it.
            Assert.Equal(10UL, _session.Folder.File("\\dropbox\\docs\\a.txt").Size);
            using (var input = file.OpenRead())
            {
                Assert.Equal(data, ReadAll(input));
            }
            // Copy onto the file that now exists, with false as the second argument, throws
            // AggregateException rather than a bare IOException.
            Assert.Throws<AggregateException>(() => file.Copy(new dotNetStream(new MemoryStream(data)), false));
        }

        [Fact]
        public void ListsAFolderByFilter()
        {
            SignIn();
            Directory.CreateDirectory(Path.Combine(_account, "docs", "sub"));
            File.WriteAllText(Path.Combine(_account, "docs", "a.txt"), "a");
            File.WriteAllText(Path.Combine(_account, "docs", "b.doc"), "bb");

            var docs = _session.Folder.Folder("docs");

            // Items come back in no set order, so the names are sorted ordinally first. A folder's
            // name carries a trailing backslash, as in sub\.
            Assert.Equal(new[] { "a.txt", "b.doc", "sub\\" }, docs.Items().Select(item => item.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray());
            // FilterBy.File with *.txt leaves out both b.doc and the sub folder.
            Assert.Equal(new[] { "a.txt" }, docs.Items(FilterBy.File, "*.txt").Select(item => item.Name).ToArray());
            // FilterBy.Directory returns only sub, and its FullName keeps the trailing backslash.
            Assert.Equal(new[] { "\\dropbox\\docs\\sub\\" }, docs.Items(FilterBy.Directory).Select(item => item.FullName).ToArray());
        }

        [Fact]
        public void MovesAndDeletes()
        {
            SignIn();
            Directory.CreateDirectory(Path.Combine(_account, "docs"));
            File.WriteAllText(Path.Combine(_account, "docs", "a.txt"), "a");
            File.WriteAllText(Path.Combine(_account, "b.txt"), "b");
            var file = _session.Folder.File("\\dropbox\\docs\\a.txt");

            // Moving onto the existing b.txt with false throws IOException and leaves a.txt in
            // place, which the next move relies on.
            Assert.Throws<IOException>(() => file.Move("\\dropbox\\b.txt", false));
            // The folder named moved does not exist yet; the move creates it, as the disk check
            // below shows.
            file.Move("\\dropbox\\moved\\a.txt", false);

            // The same file object now reports its old path as gone.
            Assert.False(file.Exists);
            Assert.Equal("a", File.ReadAllText(Path.Combine(_account, "moved", "a.txt")));

            // With true, the move replaces b.txt, and its text turns from b into a.
            _session.Folder.File("\\dropbox\\moved\\a.txt").Move("\\dropbox\\b.txt", true);
            Assert.Equal("a", File.ReadAllText(Path.Combine(_account, "b.txt")));

            var docs = _session.Folder.Folder("docs");
            File.WriteAllText(Path.Combine(_account, "docs", "c.txt"), "c");
            // docs still holds c.txt, so Delete(false) throws and the folder stays. The
            // parameterless Delete below removes it along with its content.
            Assert.Throws<IOException>(() => docs.Delete(false));
            Assert.True(docs.Exists);
            docs.Delete();
            Assert.False(docs.Exists);
            // _session.Exists, given the folder path with its trailing backslash, agrees with the
            // folder object.
            Assert.False(_session.Exists("\\dropbox\\docs\\"));
        }

        [Fact]
        public async Task ADeltaAfterAChangeReportsTheChangedPath()
        {
            SignIn();
            Directory.CreateDirectory(Path.Combine(_account, "docs"));
            File.WriteAllText(Path.Combine(_account, "docs", "a.txt"), "a");
            var journal = _session.CreateJournal();
            var reported = new List<string>();
            // The handler records only full paths; the reason argument is never checked.
            ChangeNotificationHandler handler = (item, reason) => reported.Add(item.FullName);

            // No cursor yet: every item, then a cursor to go on from.
            await journal.NotifyChanges(handler, CancellationToken.None);
            // With no cursor, the first pass reports both the folder and the file in no set order,
            // hence the sort.
            Assert.Equal(new[] { "\\dropbox\\docs\\", "\\dropbox\\docs\\a.txt" }, reported.OrderBy(path => path, StringComparer.Ordinal).ToArray());
            // The cursor is kept so the last assert can show that a change moves it on.
            var cursor = journal.Cursor;

            reported.Clear();
            // With nothing changed since the cursor, the second pass reports nothing.
            await journal.NotifyChanges(handler, CancellationToken.None);
            Assert.Empty(reported);

            // A one-byte file written through the session is the only change, so only its path is
            // reported and the folder is not reported again.
            _session.Folder.Folder("docs").File("c.txt").Copy(new dotNetStream(new MemoryStream(new byte[] { 1 })));
            await journal.NotifyChanges(handler, CancellationToken.None);
            Assert.Equal(new[] { "\\dropbox\\docs\\c.txt" }, reported.ToArray());
            Assert.NotEqual(cursor, journal.Cursor);
        }

        [Fact]
        public async Task ADeltaCancelledMidPageIsReadAgain()
        {
            SignIn();
            File.WriteAllText(Path.Combine(_account, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_account, "b.txt"), "b");
            var journal = _session.CreateJournal();
            var reported = new List<string>();
            using (var cancel = new CancellationTokenSource())
            {
                // The handler cancels the token at the first item, so this pass stops after one
                // report even though two files are pending.
                await journal.NotifyChanges((item, reason) => { reported.Add(item.FullName); cancel.Cancel(); }, cancel.Token);
            }
            Assert.Single(reported);

            reported.Clear();
            // The next pass reports both files, so a cancelled pass does not move the journal past
            // the items it never finished.
            await journal.NotifyChanges((item, reason) => reported.Add(item.FullName), CancellationToken.None);
            Assert.Equal(2, reported.Count);
        }
    }
}
