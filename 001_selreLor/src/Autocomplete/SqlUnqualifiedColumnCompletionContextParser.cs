namespace selreLor.Autocomplete
{
    using System.Text.RegularExpressions;

    internal static class SqlUnqualifiedColumnCompletionContextParser
    {
        /// <summary>
        /// Returns null unless the caret ends a bare identifier that follows SELECT, WHERE, GROUP
        /// BY, ORDER BY, HAVING or SET.
        /// </summary>
        public static SqlUnqualifiedColumnCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
            {
                return null;
            }

            var statementText = GetCurrentStatementText(textBeforeCaret);

            if (string.IsNullOrWhiteSpace(statementText))
            {
                return null;
            }

            // The prefix must touch the end of the text, so trailing whitespace after a word gives
            // no match. A word right after FROM or JOIN names a table, so it is no column prefix.
            const string pattern = @"(?i)(?:\bSELECT\b|\bWHERE\b|\bGROUP\s+BY\b|\bORDER\s+BY\b|\bHAVING\b|\bSET\b)[\s\S]*?\b(?<!\b(?:FROM|JOIN)\s+)(?<prefix>[A-Za-z_][A-Za-z0-9_]*)$";

            var match = Regex.Match(
                statementText,
                pattern,
                RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return null;
            }

            var prefix = match.Groups["prefix"].Value;

            if (string.IsNullOrWhiteSpace(prefix))
            {
                return null;
            }

            // SELECT temp.name
            //              ^
            // must be handled by the qualified column parser instead.
            var prefixStart = statementText.Length - prefix.Length;

            if (prefixStart > 0 && statementText[prefixStart - 1] == '.')
            {
                return null;
            }

            return new SqlUnqualifiedColumnCompletionContext
            {
                Prefix = prefix,
                StatementText = statementText
            };
        }

        /// <summary>
        /// Text after the last semicolon is taken as the current statement; when the semicolon is
        /// the final character, the whole text is kept.
        /// </summary>
        private static string GetCurrentStatementText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            var lastSemicolonIndex = text.LastIndexOf(';');

            if (lastSemicolonIndex >= 0 &&
                lastSemicolonIndex < text.Length - 1)
            {
                return text.Substring(lastSemicolonIndex + 1);
            }

            return text;
        }
    }
}
