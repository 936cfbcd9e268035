using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal sealed class SqlProcedureCompletionContext
    {
        public string Schema { get; set; }
        public string Prefix { get; set; }
        public string SearchText { get; set; }
    }

    /// <summary>
    /// Reads the text before the caret and, when it ends with EXEC or EXECUTE followed by a partial
    /// one- or two-part name, splits it into schema and prefix.
    /// </summary>
    internal static class SqlProcedureCompletionContextParser
    {
        public static SqlProcedureCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
            {
                return null;
            }

            // The pattern is anchored at the end, so it matches only when the name is the last
            // thing typed; "EXEC dbo." gives schema "dbo" and an empty prefix, and the last bracket
            // may still be open ("[us").
            Match match = Regex.Match(textBeforeCaret,
                @"
                \b
                (?:EXEC|EXECUTE)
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
            {
                return null;
            }

            string rawObject = match.Groups["object"].Value.Trim();

            if (string.IsNullOrWhiteSpace(rawObject))
            {
                return null;
            }

            string schema = null;
            string prefix = rawObject;

            // The dot between the two name parts splits the text, so a dot inside brackets stays
            // part of the schema or the name.
            if (match.Groups["dot"].Success)
            {
                schema = match.Groups["first"].Value.Trim();
                prefix = match.Groups["second"].Value.Trim();
            }

            schema = RemoveBrackets(schema);
            prefix = RemoveBrackets(prefix);
            
            return new SqlProcedureCompletionContext
            {
                Schema = schema,
                Prefix = prefix,
                SearchText = rawObject
            };
        }

        /// <summary>
        /// Strips one outer pair of brackets, or the opening bracket of a name still being typed;
        /// "[a]" and "[a" become "a", while null or blank input is returned unchanged.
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
                return value.Substring(
                    1,
                    value.Length - 2);
            }

            if (value.StartsWith("["))
            {
                return value.Substring(1);
            }

            return value;
        }
    }
}
