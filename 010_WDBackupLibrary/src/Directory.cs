/*
 * Decides whether two directory path strings name the same place by comparing them as text, after
 * giving both the same separator and a trailing separator.
 */
using System;

using WDUtilities;

namespace WDBackupLibrary
{
    static class Directory
    {
        internal static bool AreSame(string directory1, string directory2)
        {
            string directory1Normalized = Normalize(directory1);
            string directory2Normalized = Normalize(directory2);
            // On Windows, C:/Data and c:\data\ both normalize to a separator-terminated backslash
            // form and match ignoring case; relative or ".." forms are not resolved.
            bool same = directory1Normalized.Equals(directory2Normalized, StringComparison.InvariantCultureIgnoreCase);
            return same;
        }

        private static string Normalize(string directory)
        {
            string separatorStr = new string(System.IO.Path.DirectorySeparatorChar, 1);
            string altSeparatorStr = new string(System.IO.Path.AltDirectorySeparatorChar, 1);
            // A null directory throws here, because Replace is called on it.
            string normalized = directory.Replace(altSeparatorStr, separatorStr);
            if (!normalized.EndsWith(separatorStr))
            {
                normalized += separatorStr;
            }
            return normalized;
        }
    }
}
