using System;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlAliasCompletionContextParser
    {
        /// <summary>
        /// Returns null when the text is blank, does not end in an identifier, the identifier follows
        /// a dot, or has no SELECT before the word.
        /// </summary>
        public static SqlAliasCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
                return null;

            // The prefix is the identifier touching the end of the text, so a trailing space or
            // dot gives no match.
            Match prefixMatch = Regex.Match(
                textBeforeCaret,
                @"(?i)(?<prefix>[A-Za-z_][A-Za-z0-9_$#@]*)$",
                RegexOptions.CultureInvariant);

            if (!prefixMatch.Success)
                return null;

            string prefix = prefixMatch.Groups["prefix"].Value;

            // A word after a dot is a column of that alias, left to the qualified column parser.
            if (prefixMatch.Index > 0 && textBeforeCaret[prefixMatch.Index - 1] == '.')
                return null;

            string beforePrefix = textBeforeCaret.Substring(0, prefixMatch.Index);

            MatchCollection selectMatches =
                Regex.Matches(
                    beforePrefix,
                    @"(?i)\bSELECT\b",
                    RegexOptions.CultureInvariant);

            if (selectMatches.Count == 0)
                return null;

            // Takes the last SELECT, so in "SELECT a FROM (SELECT b" the context starts at the
            // inner one.
            int startIndex = selectMatches[selectMatches.Count - 1].Index;

            // Cut from the full text, so StatementText still ends with the prefix.
            string statementText = textBeforeCaret.Substring(startIndex);

            return new SqlAliasCompletionContext
            {
                Prefix = prefix,
                StatementText = statementText
            };
        }
    }
}
