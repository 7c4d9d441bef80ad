using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace ValteFen.Helpers
{
    public static class PathHelper
    {
        public static Regex ParentExpression = new Regex(@"^.*[\\/]", RegexOptions.Compiled);
        /// <summary>
        /// The trailing "|$" alternative means a path ending in a separator yields an empty match
        /// rather than no match.
        /// </summary>
        public static Regex FileNameExpression = new Regex(@"([^\\/]+)$|$", RegexOptions.Compiled);
        public static Regex MatchUptoDotExpression = new Regex(@"[^.]+|$", RegexOptions.Compiled);
        /// <summary>
        /// Matches the last dot and what follows it to the end, or the empty string when there is
        /// none.
        /// </summary>
        public static Regex FileExtensionExpression = new Regex(@"(\.[^(?!\\)|(?!/).]*$|$)", RegexOptions.Compiled);
        public static Regex MatchDirectorySeparatorCharExpression = new Regex(@"\\", RegexOptions.Compiled);
        public static Regex MatchAltDirectorySeparatorCharExpression = new Regex(@"/", RegexOptions.Compiled);
        public static Regex ReplaceTransportNameExpression = new Regex(@"^[^:]*:", RegexOptions.Compiled);

        #region Public Methods
        public static IEnumerable<string> Tokenize(string path, Regex expression)
        {
            // Empty pieces from leading, trailing or doubled separators are dropped.
            return expression.Split(path).Where(s => !String.IsNullOrEmpty(s));
        }

        public static string Root(string path, Regex expression)
        {
            return expression.Match(path).Value;
        }

        public static string Parent(string path, Regex expression)
        {
            return expression.Match(path).Value;
        }

        public static string FileName(string path, Regex expression)
        {
            return expression.Match(path).Value;
        }

        public static string FileExtension(string path, Regex expression)
        {
            return expression.Match(path).Value;
        }

        public static bool IsRooted(string path, Regex expression)
        {
            return expression.IsMatch(path);
        }

        public static string Replace(string path, string value, Regex expression)
        {
            return expression.Replace(path, value);
        }

        public static string Combine(string path1, string path2, Regex expressionRooted, char PathSeparatorChar = '\\')
        {
            if (path1 == null || path2 == null)
            {
                throw new ArgumentNullException((path1 == null) ? "path1" : "path2");
            }
            if (path2.Length == 0)
            {
                return path1;
            }
            if (path1.Length == 0)
            {
                return path2;
            }
            // A rooted second path replaces the first completely.
            if (IsRooted(path2, expressionRooted))
            {
                return path2;
            }
            char ch = path1[path1.Length - 1];
            // No separator is added after a volume separator, so "C:" and "x" give "C:x".
            if ((ch != Path.DirectorySeparatorChar) && (ch != Path.AltDirectorySeparatorChar) && (ch != Path.VolumeSeparatorChar))
            {
                return path1 + PathSeparatorChar + path2;
            }

            return path1 + path2;
        }
        #endregion
    }
}
