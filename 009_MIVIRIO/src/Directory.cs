/*
 * Wraps System.IO.Directory and adds Files, a lazy walk of one folder through FileSystemEnumerator
 * that yields each match as a FileInfo.
 */
namespace MIVIRIO
{
    using System.Collections.Generic;

    public static class Directory
    {
        public static bool Exists(string path) {
            return System.IO.Directory.Exists(path);
        }

        public static string[] GetDirectories(string path) {
            return System.IO.Directory.GetDirectories(path);
        }

        /// <summary>
        /// The files in path (not its subfolders) whose names match searchPattern.
        /// </summary>
        public static IEnumerable<IFileSystemInfo> Files(string path, string searchPattern) {
            // Nothing runs until the first MoveNext; stopping early and disposing the sequence
            // still disposes the enumerator.
            using (FileSystemEnumerator files = new FileSystemEnumerator(path, searchPattern, FileSystemEnumeratorBase<string>.FilterType.Files)) {
                while (files.MoveNext()) {
                    yield return new FileInfo(files.get_Current());
                }
            }
        }
    }
}
