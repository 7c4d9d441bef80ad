/*
 * Runs category backups and extension matching through the rules engine in temp folders that
 * BackupFolders creates and deletes. CategoryRule builds the SetCategoryRule request that the
 * QuickTally tests also use. The backup test then sends a second request, EnableBackupByUser, for
 * the source's volume and destination, and only after both runs OnBackupNow. Finally it reads back
 * what landed under the destination.
 */
using System;
using System.IO;
using System.Linq;
using WDBackupLibrary;
using WDCollections;
using Xunit;

namespace Security.Tests.WDBackupLibrary
{
    /// <summary>
    /// Category backups: the extension lists sort files into categories, and the category rules
    /// the user interface sets pick the files a backup copies.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class CategoryTests : BackupFolders
    {
        public CategoryTests()
            : base("category-")
        {
        }

        /// <summary>
        /// The SetCategoryRule parameters of the user interface's rules proxy (SetCategoryRules),
        /// with the user's folders inside the source: home is included, temp excluded.
        /// </summary>
        internal static WDDictionary CategoryRule(string user, string source, string destination, Categories categories)
        {
            // The user's folders are placed inside the source, so the include and exclude rules
            // act on files the test creates: files under home are kept and files under tmp are
            // dropped.
            string home = Path.Combine(source, "home") + Path.DirectorySeparatorChar;
            string temp = Path.Combine(source, "tmp") + Path.DirectorySeparatorChar;
            WDDictionary dictionary = new WDDictionary();
            dictionary.Add(BackupRules.keyUser, user);
            dictionary.Add(BackupRules.keyPath, source);
            dictionary.Add(BackupRules.keyDestination, destination);
            dictionary.Add(BackupRules.keyInclude, true);
            dictionary.Add(BackupRules.keyIncludeSubDirectories, true);
            dictionary.Add(BackupRules.keyScheduled, true);
            dictionary.Add(BackupRules.keyIncludedCategories, categories);
            dictionary.Add(BackupRules.keyFolderCurrentUser, home);
            dictionary.Add(BackupRules.keyFolderApplicationData, home + ".config" + Path.DirectorySeparatorChar);
            dictionary.Add(BackupRules.keyFolderLocalApplicationData, home + ".local" + Path.DirectorySeparatorChar);
            // Folders given as empty strings have no place under the source, so no file the test
            // writes is judged against them.
            dictionary.Add(BackupRules.keyFolderProgramFiles, string.Empty);
            dictionary.Add(BackupRules.keyFolderProgramFilesX86, string.Empty);
            dictionary.Add(BackupRules.keyFolderSystemRoot, string.Empty);
            dictionary.Add(BackupRules.keyFolderUsers, Path.Combine(source, "users") + Path.DirectorySeparatorChar);
            dictionary.Add(BackupRules.keyFolderInternetCache, home + ".cache" + Path.DirectorySeparatorChar);
            dictionary.Add(BackupRules.keyFolderLocalTemp, temp);
            dictionary.Add(BackupRules.keyFolderRootTemp, Path.Combine(source, "Temp") + Path.DirectorySeparatorChar);
            dictionary.Add(BackupRules.keyFolderProgramData, Path.Combine(source, "share") + Path.DirectorySeparatorChar);
            dictionary.Add(BackupRules.keyFolderPublic, string.Empty);
            return dictionary;
        }

        [Fact]
        public void MatchCategories_sorts_files_by_extension()
        {
            // The expected categories are matched whatever the letter case of the extension, as
            // "Sheet.XLSX" and "photo.JPG" show. A name with no extension, such as "README", falls
            // into Other, like an unknown extension does.
            var table = new[]
            {
                Tuple.Create("report.doc", Categories.Documents),
                Tuple.Create("Sheet.XLSX", Categories.Documents),
                Tuple.Create("inbox.pst", Categories.Mail),
                Tuple.Create("clip.mp4", Categories.Movies),
                Tuple.Create("song.mp3", Categories.Music),
                Tuple.Create("photo.JPG", Categories.Pictures),
                Tuple.Create("tool.xyz", Categories.Other),
                Tuple.Create("README", Categories.Other),
            };
            foreach (var row in table)
            {
                // Each row is checked on its own, so a failure names the first file that was
                // sorted wrongly.
                Assert.Equal(row.Item2, BackupRules.MatchCategories(row.Item1));
            }
        }

        [Fact]
        public void A_category_backup_copies_only_the_included_categories()
        {
            // Four files are written, but only two should be copied: song.mp3 is Music, which is
            // not in the chosen categories, and draft.doc is a document that sits in the excluded
            // temp folder.
            string home = Path.Combine(_source, "home");
            Directory.CreateDirectory(Path.Combine(home, "docs"));
            Directory.CreateDirectory(Path.Combine(_source, "tmp"));
            File.WriteAllText(Path.Combine(home, "docs", "letter.doc"), "letter");
            File.WriteAllText(Path.Combine(home, "photo.jpg"), "photo");
            File.WriteAllText(Path.Combine(home, "song.mp3"), "song");
            File.WriteAllText(Path.Combine(_source, "tmp", "draft.doc"), "draft");

            BackupRules rules = new BackupRules();
            // The rule carries the folders, and the enable request carries the volume, since a
            // backup source is a volume.
            Assert.Equal(Result.Success, rules.ExecuteRule("SetCategoryRule", CategoryRule(_user, _source, _destination, Categories.Documents | Categories.Pictures)));
            WDDictionary enable = new WDDictionary();
            enable.Add(BackupRules.keyUser, _user);
            enable.Add(BackupRules.keySource, _volume);
            enable.Add(BackupRules.keyDestination, _destination);
            enable.Add(BackupRules.keyEnabled, true);
            enable.Add(BackupRules.keyCategoryBackup, true);
            enable.Add(BackupRules.keyScheduled, true);
            // The session configuration is looked up in the source folder.
            enable.Add(BackupRules.keySessionConfigPath, _source);
            Assert.Equal(Result.Success, rules.ExecuteRule("EnableBackupByUser", enable));

            // The call runs the backup at once and in the same thread, so the asserts below can
            // read the destination straight away.
            BackupManager.OnBackupNow(_source, _destination);

            // The destination must hold exactly one .swstor folder, with exactly one folder two
            // levels inside it, or Single throws. Below that the source is stored by its path
            // without the volume root: with volume "/" and source "/tmp/category-x/src/", the
            // store is that folder plus "tmp/category-x/src/".
            string store = Path.Combine(Directory.GetDirectories(Directory.GetDirectories(Directory.GetDirectories(_destination, "*.swstor").Single()).Single()).Single(), _source.Substring(_volume.Length));
            // Paths are cut to be relative to the store and sorted, so "home/docs/letter.doc"
            // comes before "home/photo.jpg" because 'd' sorts before 'p'.
            string[] copied = Directory.GetFiles(store, "*", SearchOption.AllDirectories).Select(f => f.Substring(store.Length)).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { Path.Combine("home", "docs", "letter.doc"), Path.Combine("home", "photo.jpg") }, copied);

            // The pair is switched off, so no later service loop looks for this destination.
            enable.RemoveKey(BackupRules.keyEnabled);
            // The old value is removed before the new one is added, so the request holds a single
            // keyEnabled, now false, with its other keys unchanged.
            enable.Add(BackupRules.keyEnabled, false);
            rules.ExecuteRule("EnableBackupByUser", enable);
        }
    }
}
