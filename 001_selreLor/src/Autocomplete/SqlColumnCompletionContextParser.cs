/*
 * Reads the end of the text before the caret as an alias, a dot and a partial column name, so
 * "o.Na" gives alias "o" and prefix "Na", and strips square brackets from both parts; blank text
 * or text that does not end this way gives null.
 */
using System;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlColumnCompletionContextParser
    {
        public static SqlColumnCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
                return null;

            // Anchored only at the end, so for "dbo.t.Na" the match starts at "t" because a prefix
            // cannot hold a dot; "o." matches with an empty prefix, and a bracketed alias must be
            // closed while a bracketed prefix may still be open.
            Match match = Regex.Match(
                textBeforeCaret,
                @"
                (?<alias>
                    \[[^\]]+\]
                    |
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )
                \s*\.\s*
                (?<prefix>
                    \[[^\]]*
                    |
                    [A-Za-z0-9_$#@]*
                )
                $
                ",
                RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace |
                RegexOptions.CultureInvariant);

            if (!match.Success)
                return null;

            return new SqlColumnCompletionContext
            {
                Alias = RemoveBrackets(match.Groups["alias"].Value),
                Prefix = RemoveBrackets(match.Groups["prefix"].Value)
            };
        }

        /// <summary>
        /// Drops one leading "[" and one trailing "]" independently, so "[Ord" becomes "Ord"; blank
        /// input comes back unchanged.
        /// </summary>
        private static string RemoveBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            value = value.Trim();

            if (value.StartsWith("["))
                value = value.Substring(1);

            if (value.EndsWith("]"))
                value = value.Substring(0, value.Length - 1);

            return value;
        }
    }
}
