/*
 * Tests MIVIRIO.Path and MIVIRIO.Directory. Combine picks its separator from the style of the base
 * path, the name helpers split on either slash, and Files with a wildcard returns files but not
 * folders.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests.MIVIRIO
{
    public class PathTests
    {
        [Fact]
        public void CombineJoinsRegistryPathsWithBackslashAndUnixPathsWithSlash()
        {
            // A registry-style base with backslashes is joined with a backslash.
            Assert.Equal(@"SOFTWARE\ObsaVio\App", global::MIVIRIO.Path.Combine(@"SOFTWARE\ObsaVio", "App"));
            Assert.Equal("/tmp/x/BackupRules.db3", global::MIVIRIO.Path.Combine("/tmp/x", "BackupRules.db3"));
            // A trailing slash on the base is not doubled.
            Assert.Equal("/tmp/x/a.db3", global::MIVIRIO.Path.Combine("/tmp/x/", "a.db3"));
            // A rooted second part replaces the base, as with System.IO.Path.Combine.
            Assert.Equal("/etc/b", global::MIVIRIO.Path.Combine("/tmp/x", "/etc/b"));
            Assert.Throws<System.ArgumentNullException>(() => global::MIVIRIO.Path.Combine(@"SOFTWARE\ObsaVio", null));
        }

        [Fact]
        public void NamePartsTakeBothSeparators()
        {
            Assert.Equal("plan", global::MIVIRIO.Path.GetFileName(global::MIVIRIO.Path.GetParentPath(@"C:\b\plan\inst")));
            // A trailing slash is ignored, so the parent of "/b/plan/inst/" is still "/b/plan".
            Assert.Equal("plan", global::MIVIRIO.Path.GetFileName(global::MIVIRIO.Path.GetParentPath("/b/plan/inst/")));
            Assert.Equal("/tmp/x", global::MIVIRIO.Path.GetDirectoryName("/tmp/x/a.db3"));
            // The parent of a file at a drive root keeps the root's backslash.
            Assert.Equal(@"C:\", global::MIVIRIO.Path.GetDirectoryName(@"C:\a.db3"));
            // Only the last segment is searched, so the dot in "a.b" does not count, and the
            // extension keeps its case.
            Assert.Equal(".JPG", global::MIVIRIO.Path.GetExtension("/tmp/a.b/c.JPG"));
            Assert.Equal("", global::MIVIRIO.Path.GetExtension("/tmp/a.b/c"));
        }

        [Fact]
        public void FilesListsMatchingFilesOnly()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(System.IO.Path.Combine(dir, "dropbox.sub"));
            File.WriteAllText(System.IO.Path.Combine(dir, "dropbox.cfg"), "");
            File.WriteAllText(System.IO.Path.Combine(dir, "baidu.cfg"), "");
            try
            {
                // ToList finishes the listing before anything is deleted. The pattern also matches
                // the folder "dropbox.sub", but it is not returned, so it survives. The cast
                // relies on every item being a MIVIRIO.FileInfo.
                foreach (var info in global::MIVIRIO.Directory.Files(dir, "dropbox.*").ToList())
                {
                    ((global::MIVIRIO.FileInfo)info).Delete();
                }
                // The names are sorted because the order of entries from the file system is not
                // fixed.
                Assert.Equal(new[] { "baidu.cfg", "dropbox.sub" }, Directory.GetFileSystemEntries(dir).Select(System.IO.Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
