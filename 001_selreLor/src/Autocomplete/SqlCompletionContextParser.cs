using System;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlCompletionContextParser
    {
        public static SqlCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
                return null;

            // Needs the keyword, whitespace, and a name or "schema.name" at the end; "FROM dbo."
            // matches with an empty name part, and the last bracket may still be open ("[Ord").
            Match match = Regex.Match(
                textBeforeCaret,
                @"
                \b
                (?<clause>
                    FROM
                    |
                    INSERT\s+INTO
                    |
                    UPDATE
                    |
                    (?:(?:INNER|LEFT|RIGHT|FULL|CROSS)\s+)?JOIN
                )
                \s+
                (?<object>
                    (?<first>\[[^\]]*\]?|[A-Za-z_][A-Za-z0-9_$#@]*)
                    (?<dot>
                        \s*\.\s*
                        (?<second>\[[^\]]*\]?|[A-Za-z_][A-Za-z0-9_$#@]*)?
                    )?
                )
                \s*
                $",
                RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace |
                RegexOptions.CultureInvariant);

            if (!match.Success)
                return null;

            // Gives a single-spaced upper-case form, e.g. "left   join" becomes "LEFT JOIN".
            string clause = NormalizeClause(
                match.Groups["clause"].Value);

            string objectText = match.Groups["object"].Value.Trim();

            if (string.IsNullOrWhiteSpace(objectText))
                return null;

            string schema = null;

            string prefix = objectText;

            // The dot between the two name parts splits the text, e.g. "dbo.Ord" gives schema
            // "dbo" and prefix "Ord", while "Ord" leaves the schema null; a dot inside brackets
            // stays part of the name.
            if (match.Groups["dot"].Success)
            {
                schema = match.Groups["first"].Value
                    .Trim();

                prefix = match.Groups["second"].Value
                    .Trim();
            }

            // Schema may be null here; the blank check in RemoveBrackets passes it back unchanged.
            schema = RemoveBrackets(schema);

            prefix = RemoveBrackets(prefix);

            return new SqlCompletionContext
            {
                Clause = clause,
                Schema = schema,
                Prefix = prefix,
                SearchText = objectText
            };
        }

        private static string NormalizeClause(string clause)
        {
            if (string.IsNullOrWhiteSpace(clause))
                return null;

            clause = Regex.Replace(
                clause.Trim(),
                @"\s+",
                " ");

            return clause.ToUpperInvariant();
        }

        /// <summary>
        /// Strips one outer pair of brackets, or the opening bracket of a name still being typed,
        /// so "[Ord" becomes "Ord".
        /// </summary>
        private static string RemoveBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            value = value.Trim();

            if (value.StartsWith("[") &&
                value.EndsWith("]") &&
                value.Length >= 2)
            {
                return value.Substring(
                    1,
                    value.Length - 2);
            }

            if (value.StartsWith("["))
                return value.Substring(1);

            return value;
        }
    }
}
