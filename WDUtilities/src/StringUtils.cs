using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WDUtilities
{
    /// <summary>
    /// Checks on text the user types into the activation forms.
    /// </summary>
    public static class StringUtils
    {
        // local@domain.tld: no spaces, one @, and a dot in the domain part.
        private static readonly Regex EmailAddress = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        public static bool IsValidEmailAddress(string text)
        {
            return !String.IsNullOrEmpty(text) && EmailAddress.IsMatch(text.Trim());
        }

        /// <summary>
        /// True when every character is a letter (an empty string has none that is not).
        /// </summary>
        public static bool IsAlpha(string text)
        {
            foreach (char c in text ?? String.Empty)
            {
                if (!Char.IsLetter(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The letters and digits of text, in order ("AB-123 X" gives "AB123X").
        /// </summary>
        public static string GetAlnum(this string text)
        {
            StringBuilder alnum = new StringBuilder();
            foreach (char c in text ?? String.Empty)
            {
                if (Char.IsLetterOrDigit(c))
                    alnum.Append(c);
            }
            return alnum.ToString();
        }
    }
}
