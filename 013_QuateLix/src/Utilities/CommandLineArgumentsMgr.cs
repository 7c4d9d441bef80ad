using System;
using System.Collections.Generic;

namespace QuateLix.Utilities
{
    /// <summary>
    /// The program's command line, read once at start-up. An argument is "key=value" (or
    /// "key:value"); a bare "/key" or "-key" (BackupTask starts the program with "/onboard") is a
    /// switch and looks up as "true". Keys ignore case.
    /// </summary>
    public static class CommandLineArgumentsMgr
    {
        private static Dictionary<string, string> _arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void CreateInstance(string[] args)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args ?? new string[0])
            {
                string text = arg.TrimStart('/', '-');
                int separator = text.IndexOfAny(new char[] { '=', ':' });
                if (separator < 0)
                {
                    arguments[text] = "true";
                }
                else
                {
                    arguments[text.Substring(0, separator)] = text.Substring(separator + 1);
                }
            }
            _arguments = arguments;
        }

        /// <summary>
        /// The value given for key, or null when the command line does not name it.
        /// </summary>
        public static string Lookup(string key)
        {
            return Lookup(key, null);
        }

        public static string Lookup(string key, string defaultValue)
        {
            string value;
            return _arguments.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
