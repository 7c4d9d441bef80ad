namespace MIVIRIO
{
    using System.Collections.Generic;

    public static class Directory
    {
        public static bool Exists(string path) {
            return System.IO.Directory.Exists(path);
        }

        public static void CreateDirectory(string path) {
            System.IO.Directory.CreateDirectory(path);
        }

        public static void Delete(string path) {
            System.IO.Directory.Delete(path);
        }

        public static void Delete(string path, bool recursive) {
            System.IO.Directory.Delete(path, recursive);
        }

        public static string[] GetDirectories(string path) {
            return System.IO.Directory.GetDirectories(path);
        }

        public static string[] GetFileSystemEntries(string path) {
            return System.IO.Directory.GetFileSystemEntries(path);
        }

        /// <summary>
        /// The files in path (not its subfolders) whose names match searchPattern.
        /// </summary>
        public static IEnumerable<IFileSystemInfo> Files(string path, string searchPattern) {
            using (FileSystemEnumerator files = new FileSystemEnumerator(path, searchPattern, FileSystemEnumeratorBase<string>.FilterType.Files)) {
                while (files.MoveNext()) {
                    yield return new FileInfo(files.get_Current());
                }
            }
        }
    }
}
