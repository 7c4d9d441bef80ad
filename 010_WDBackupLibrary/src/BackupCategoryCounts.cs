/*
 * Keeps running byte and file totals for a backup, split into eight categories including errors,
 * and records details of single failed items. Two sets of category totals combine with + into a
 * new set, so partial results can be summed without changing either input.
 */
namespace WDBackupLibrary
{
    /// <summary>
    /// A byte total paired with a file count; a new instance starts both at zero.
    /// </summary>
    public class BackupCounts
    {
        public long Bytes { get; set; }
        public long Files { get; set; }

        public BackupCounts ()
        {
            Bytes = 0;
            Files = 0;
        }
    }

    public class BackupCategoryCounts
    {
        public BackupCounts FileFolderCount { get; set; }
        public BackupCounts DocumentCount { get; set; }
        public BackupCounts MailCount { get; set; }
        public BackupCounts MovieCount { get; set; }
        public BackupCounts MusicCount { get; set; }
        public BackupCounts PictureCount { get; set; }
        public BackupCounts OtherCount { get; set; }
        public BackupCounts ErrorCount { get; set; }
        public BackupCategoryCounts ()
        {
            // Each category gets its own fresh BackupCounts, so two BackupCategoryCounts objects
            // never share counters and adding to one never changes another.
            FileFolderCount = new BackupCounts();
            DocumentCount = new BackupCounts();
            MailCount = new BackupCounts();
            MovieCount = new BackupCounts();
            MusicCount = new BackupCounts();
            OtherCount = new BackupCounts();
            PictureCount = new BackupCounts();
            ErrorCount = new BackupCounts();
        }

        /// <summary>
        /// Adds category by category into a newly built object and leaves both operands unchanged.
        /// For example, MailCount of 100 bytes and 2 files plus MailCount of 50 bytes and 1 file
        /// gives 150 bytes and 3 files. A null operand, or a null category property, throws
        /// NullReferenceException when it is read.
        /// </summary>
        public static BackupCategoryCounts operator + (BackupCategoryCounts x, BackupCategoryCounts y)
        {
            BackupCategoryCounts z = new BackupCategoryCounts();

            z.FileFolderCount.Bytes = x.FileFolderCount.Bytes + y.FileFolderCount.Bytes;
            z.DocumentCount.Bytes = x.DocumentCount.Bytes + y.DocumentCount.Bytes;
            z.MailCount.Bytes = x.MailCount.Bytes + y.MailCount.Bytes;
            z.MovieCount.Bytes = x.MovieCount.Bytes + y.MovieCount.Bytes;
            z.MusicCount.Bytes = x.MusicCount.Bytes + y.MusicCount.Bytes;
            z.OtherCount.Bytes = x.OtherCount.Bytes + y.OtherCount.Bytes;
            z.PictureCount.Bytes = x.PictureCount.Bytes + y.PictureCount.Bytes;
            z.ErrorCount.Bytes = x.ErrorCount.Bytes + y.ErrorCount.Bytes;

            z.FileFolderCount.Files = x.FileFolderCount.Files + y.FileFolderCount.Files;
            z.DocumentCount.Files = x.DocumentCount.Files + y.DocumentCount.Files;
            z.MailCount.Files = x.MailCount.Files + y.MailCount.Files;
            z.MovieCount.Files = x.MovieCount.Files + y.MovieCount.Files;
            z.MusicCount.Files = x.MusicCount.Files + y.MusicCount.Files;
            z.OtherCount.Files = x.OtherCount.Files + y.OtherCount.Files;
            z.PictureCount.Files = x.PictureCount.Files + y.PictureCount.Files;
            z.ErrorCount.Files = x.ErrorCount.Files + y.ErrorCount.Files;

            return z;
        }


    }

    /// <summary>
    /// Describes one item that failed; a new instance starts with an empty name and every numeric
    /// field at zero.
    /// </summary>
    public class BackupErrorItem
    {
        public string Name { get; set; }
        public long DirectoryID { get; set; }
        public long Bytes { get; set; }
        public long Failed { get; set; }
        public int HResult { get; set; }
        public BackupErrorItem()
        {
            Name = string.Empty;
            DirectoryID = 0;
            Bytes = 0;
            Failed = 0;
            HResult = 0;
        }
    }
}
