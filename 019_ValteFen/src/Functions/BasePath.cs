/*
 * Abstract path translator for a transport. It converts between an abstract form rooted at
 * AbstractRootPath, an absolute form rooted at AbsoluteRootPath, and a display form rooted at
 * FriendlyRootPath. Subclasses supply the regular expressions and their own separator character,
 * and every operation passes them to PathHelper. Separators are converted only when the subclass
 * separator differs from the platform's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ValteFen.Helpers;

namespace ValteFen.Functions
{
    public abstract class BasePath : IPath
    {
        public virtual string AbstractRootPath
        {
            get;
            set;
        }

        protected virtual Regex ReplaceAbstractDirectorySeparatorCharExpression
        {
            get
            {
                return PathHelper.MatchDirectorySeparatorCharExpression;
            }
        }

        public virtual string AbsoluteRootPath
        {
            get;
            set;
        }

        protected virtual Regex ReplaceAbsoluteDirectorySeparatorCharExpression
        {
            get
            {
                return PathHelper.MatchAltDirectorySeparatorCharExpression;
            }
        }

        public virtual string FriendlyRootPath
        {
            get;
            set;
        }

        public virtual IEnumerable<string> Tokenize(string path)
        {
            return PathHelper.Tokenize(path, TokenizeExpression);
        }

        /// <summary>
        /// A purely textual test: "a/b/" and "a\b\" count as folders, but "a/b" does not, whether
        /// or not it exists.
        /// </summary>
        public virtual bool IsFolder(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString());
        }

        public virtual bool IsAbstractPath(string path)
        {
            return PathHelper.IsRooted(path, IsRootedExpressionAbstract);
        }

        public virtual bool IsAbsolutePath(string path)
        {
            return PathHelper.IsRooted(path, IsRootedExpressionAbsolute);
        }

        /// <summary>
        /// First replaces the root matched by ReplaceAbsoluteRootExpression with AbstractRootPath.
        /// Then, only when the subclass separator differs from the platform's, it runs a second
        /// replacement with the platform separator and
        /// ReplaceAbsoluteDirectorySeparatorCharExpression.
        /// </summary>
        public virtual string GetAbstractPath(string path)
        {
            string result = PathHelper.Replace(path, AbstractRootPath, ReplaceAbsoluteRootExpression);
            if (Path.DirectorySeparatorChar != DirectorySeparatorChar)
            {
                result = PathHelper.Replace(result, Path.DirectorySeparatorChar.ToString(), ReplaceAbsoluteDirectorySeparatorCharExpression);
            }
            return result;
        }

        /// <summary>
        /// Mirror of GetAbstractPath: swaps the abstract root for AbsoluteRootPath, then, when
        /// separators differ, replaces with the subclass separator using
        /// ReplaceAbstractDirectorySeparatorCharExpression.
        /// </summary>
        public virtual string GetAbsolutePath(string path)
        {
            string result = PathHelper.Replace(path, AbsoluteRootPath, ReplaceAbstractRootExpression);
            if (Path.DirectorySeparatorChar != DirectorySeparatorChar)
            {
                result = PathHelper.Replace(result, DirectorySeparatorChar.ToString(), ReplaceAbstractDirectorySeparatorCharExpression);
            }
            return result;
        }

        public virtual string GetPathRoot(string path)
        {
            return PathHelper.Root(path, RootExpression);
        }

        /// <summary>
        /// Converts to the abstract form before taking the root, so the input may be in either form
        /// as long as the replacement expressions accept it.
        /// </summary>
        public virtual string GetAbstractPathRoot(string path)
        {
            return PathHelper.Root(GetAbstractPath(path), RootExpressionAbstract);
        }

        /// <summary>
        /// Converts to the absolute form first and takes the root with RootExpressionAbsolute.
        /// </summary>
        public virtual string GetAbsolutePathRoot(string path)
        {
            var abstractPath = GetAbsolutePath(path);
            return PathHelper.Root(abstractPath, RootExpressionAbsolute);
        }

        /// <summary>
        /// Trailing separators of both kinds are trimmed first, so "x\a\b\" and "x\a\b" give the
        /// same parent. Rooted paths use the subclass ParentExpression; others use PathHelper's
        /// shared expression.
        /// </summary>
        public virtual string GetParentDirectory(string path)
        {
            if (PathHelper.IsRooted(path, IsRootedExpression))
            {
                return PathHelper.Parent(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), ParentExpression);
            }
            return PathHelper.Parent(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), PathHelper.ParentExpression);
        }

        public virtual string GetFileName(string path)
        {
            return PathHelper.FileName(path, FileNameExpression);
        }

        /// <summary>
        /// Applies PathHelper.MatchUptoDotExpression to the file name only, so dots in folder names
        /// cannot affect the result.
        /// </summary>
        public virtual string GetFileNameWithoutExtension(string path)
        {
            return PathHelper.MatchUptoDotExpression.Match(GetFileName(path)).Value;
        }

        public virtual string GetFileExtension(string path)
        {
            return PathHelper.FileExtension(path, PathHelper.FileExtensionExpression);
        }

        /// <summary>
        /// True exactly when GetFileExtension's lookup yields a non-empty string.
        /// </summary>
        public virtual bool HasExtension(string path)
        {
            return (!string.IsNullOrEmpty(PathHelper.FileExtension(path, PathHelper.FileExtensionExpression)));
        }

        /// <summary>
        /// Only paths matched by IsRootedExpression have their root swapped for FriendlyRootPath;
        /// all other paths come back unchanged.
        /// </summary>
        public virtual string GetFriendlyPath(string path)
        {
            if (IsRooted(path))
            {
                return PathHelper.Replace(path, FriendlyRootPath, ReplaceAbstractRootExpression);
            }
            return path;
        }

        public virtual bool IsRooted(string path)
        {
            return PathHelper.IsRooted(path, IsRootedExpression);
        }

        /// <summary>
        /// The separator defaults to a backslash no matter what DirectorySeparatorChar the subclass
        /// declares.
        /// </summary>
        public virtual string Combine(string path1, string path2, char separatorChar = '\\')
        {
            return PathHelper.Combine(path1, path2, IsRootedExpression, separatorChar);
        }

        /// <summary>
        /// Shared by IsRooted, GetParentDirectory and Combine to decide whether a path carries a
        /// root.
        /// </summary>
        protected abstract Regex IsRootedExpression
        {
            get;
        }

        protected abstract Regex IsRootedExpressionAbstract
        {
            get;
        }

        protected abstract Regex IsRootedExpressionAbsolute
        {
            get;
        }

        protected abstract Regex ParentExpression
        {
            get;
        }

        protected abstract Regex FileNameExpression
        {
            get;
        }

        protected abstract Regex TokenizeExpression
        {
            get;
        }

        /// <summary>
        /// Compared with the platform separator to decide whether GetAbstractPath and
        /// GetAbsolutePath convert separators.
        /// </summary>
        protected abstract char DirectorySeparatorChar
        {
            get;
        }

        /// <summary>
        /// Used by GetAbsolutePath and GetFriendlyPath to find the abstract root to replace.
        /// </summary>
        protected abstract Regex ReplaceAbstractRootExpression
        {
            get;
        }

        /// <summary>
        /// Used by GetAbstractPath to find the absolute root to replace.
        /// </summary>
        protected abstract Regex ReplaceAbsoluteRootExpression
        {
            get;
        }

        protected abstract Regex RootExpression
        {
            get;
        }

        protected abstract Regex RootExpressionAbstract
        {
            get;
        }

        protected abstract Regex RootExpressionAbsolute
        {
            get;
        }
    }
}
