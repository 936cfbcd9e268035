/*
 * Recognizes a statement that is exactly UPDATE schema.object SET plus at most one partial
 * identifier. It returns the three parts without outer brackets; any other text, including a
 * finished assignment, returns null.
 */
namespace selreLor.Autocomplete
{
    using System.Text.RegularExpressions;

    internal static class SqlUpdateCompletionContextParser
    {
        public static SqlUpdateCompletionContext Parse(string statementText)
        {
            if (string.IsNullOrWhiteSpace(statementText))
            {
                return null;
            }

            // The $ anchor with the optional trailing word decides the cases. UPDATE
            // [dbo].[Orders] SET Sta gives dbo, Orders and Sta, UPDATE dbo.Orders SET gives an
            // empty prefix, and SET a = 1 fails.
            const string pattern = @"
                ^\s*
                UPDATE\s+
                (?<schema>
                    \[[^\]]+\]
                    |
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )
                \s*\.\s*
                (?<object>
                    \[[^\]]+\]
                    |
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )
                \s+
                SET
                (?:\s+
                    (?<prefix>[A-Za-z_][A-Za-z0-9_$#@]*)?
                )?
                \s*
                $
                ";

            var match = Regex.Match(
                statementText,
                pattern,
                RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace |
                RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return null;
            }

            // An unmatched prefix group is an empty string, which RemoveBrackets returns as it is.
            return new SqlUpdateCompletionContext
            {
                SchemaName = RemoveBrackets(match.Groups["schema"].Value),
                ObjectName = RemoveBrackets(match.Groups["object"].Value),
                Prefix = RemoveBrackets(match.Groups["prefix"].Value)
            };
        }

        /// <summary>
        /// Trims the value, then removes one outer pair of brackets, so [Orders] becomes Orders.
        /// </summary>
        private static string RemoveBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = value.Trim();

            if (value.StartsWith("[") &&
                value.EndsWith("]") &&
                value.Length >= 2)
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }
    }
}
