namespace MIVIRIO
{
    using System;

    /// <summary>
    /// Path helpers that take both '\' and '/' as separators. Combine joins with '\', because
    /// callers build registry key paths with it as well as file paths; a first part that is a
    /// Unix path (it starts with '/') is a file path on Linux and is joined with '/'.
    /// </summary>
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        private static readonly char[] Separators = new char[] { '\\', '/' };

        public static string Combine(string path1, string path2) {
            if (null == path1 || null == path2) {
                throw new ArgumentNullException((null == path1) ? "path1" : "path2");
            }
            if (0 == path1.Length || IsRooted(path2)) {
                return path2;
            }
            if (0 == path2.Length || 0 <= Array.IndexOf(Separators, path1[path1.Length - 1])) {
                return path1 + path2;
            }
            return path1 + (path1.StartsWith("/") ? '/' : '\\') + path2;
        }

        public static string GetTempFileName() {
            return System.IO.Path.GetTempFileName();
        }

        /// <summary>
        /// The part after the last separator; empty when the path ends in one.
        /// </summary>
        public static string GetFileName(string path) {
            if (null == path) {
                return null;
            }
            return path.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// The extension of the file name with its dot, or empty when it has none.
        /// </summary>
        public static string GetExtension(string path) {
            if (null == path) {
                return null;
            }
            string name = GetFileName(path);
            int dot = name.LastIndexOf('.');
            return (dot < 0 || dot == name.Length - 1) ? string.Empty : name.Substring(dot);
        }

        /// <summary>
        /// The path up to its last separator ("C:\a\b.txt" gives "C:\a"); a root keeps its
        /// separator ("C:\b.txt" gives "C:\", "/b.txt" gives "/").
        /// </summary>
        public static string GetDirectoryName(string path) {
            if (null == path) {
                return null;
            }
            int last = path.LastIndexOfAny(Separators);
            if (last < 0) {
                return string.Empty;
            }
            if (0 == last || (2 == last && ':' == path[1])) {
                return path.Substring(0, last + 1);
            }
            return path.Substring(0, last);
        }

        /// <summary>
        /// The folder holding a file or folder, whether or not the path ends in a separator.
        /// </summary>
        public static string GetParentPath(string path) {
            if (null == path) {
                return null;
            }
            string trimmed = path.TrimEnd(Separators);
            return (0 == trimmed.Length) ? path : GetDirectoryName(trimmed);
        }

        private static bool IsRooted(string path) {
            return (0 < path.Length && 0 <= Array.IndexOf(Separators, path[0])) || (1 < path.Length && ':' == path[1]);
        }
    }
}
