/*
 * Declares how a transport's paths move between three forms, each with a settable root. It splits
 * a path into tokens, tests whether a path is a folder, rooted, abstract or absolute, and breaks a
 * path into its root, parent, name and extension. It also combines two paths and converts a path
 * to its abstract, absolute or friendly form.
 */
using System.Collections.Generic;

namespace ValteFen.Functions
{
    /// <summary>
    /// Maps a transport's paths between their abstract (transport), absolute (local) and friendly
    /// (display) forms.
    /// </summary>
    public interface IPath
    {
        string AbstractRootPath { get; set; }

        string AbsoluteRootPath { get; set; }

        string FriendlyRootPath { get; set; }

        IEnumerable<string> Tokenize(string path);

        bool IsFolder(string path);

        bool IsAbstractPath(string path);

        bool IsAbsolutePath(string path);

        string GetAbstractPath(string path);

        string GetAbsolutePath(string path);

        string GetPathRoot(string path);

        string GetAbstractPathRoot(string path);

        string GetAbsolutePathRoot(string path);

        string GetParentDirectory(string path);

        string GetFileName(string path);

        string GetFileNameWithoutExtension(string path);

        string GetFileExtension(string path);

        bool HasExtension(string path);

        string GetFriendlyPath(string path);

        bool IsRooted(string path);

        /// <summary>
        /// When no separator is passed, a backslash is used.
        /// </summary>
        string Combine(string path1, string path2, char separatorChar = '\\');
    }
}
