/*
 * Works out, from the text before the caret, which schema and name prefix a function completion
 * should search. Parse first tries a trailing SELECT followed by one word, then a trailing
 * schema-dot-prefix form, and returns null when neither fits. CleanIdentifier strips the brackets
 * from what the patterns capture.
 */
using System;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal sealed class SqlFunctionCompletionContext
    {
        public string Schema { get; set; }

        public string Prefix { get; set; }

        public string SearchText { get; set; }

        public bool IsSchemaSearch { get; set; }
    }

    internal static class SqlFunctionCompletionContextParser
    {
        public static SqlFunctionCompletionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
            {
                return null;
            }

            // Checked first: text ending in SELECT and one bare word, such as SELECT db, is a
            // schema search with Schema and SearchText set to db and an empty Prefix. A bracketed
            // word does not match here.
            Match lastSelectSchemaMatch =
            System.Text.RegularExpressions.Regex.Match(
                textBeforeCaret,
                @"(?ix)
                \bSELECT\s+
                (?<schema>
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )
                $");

            if (lastSelectSchemaMatch.Success)
            {
                string schema = CleanIdentifier(
                    lastSelectSchemaMatch.Groups["schema"].Value);

                return new SqlFunctionCompletionContext
                {
                    Schema = schema,
                    Prefix = string.Empty,
                    SearchText = schema,
                    IsSchemaSearch = true
                };
            }

            // Otherwise the text must end in a schema, a dot and an optional prefix, with spaces
            // allowed around the dot, and the prefix may be an unclosed bracket. FROM [dbo].[Us
            // gives Schema dbo, Prefix Us and SearchText dbo.Us, while x = dbo. gives an empty
            // prefix.
            Match match = Regex.Match(
                textBeforeCaret,
                @"(?ix)
                (?<schema>
                    \[[^\]]+\]
                    |
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )
                \s*\.\s*
                (?<prefix>
                    \[[^\]]*
                    |
                    [A-Za-z_][A-Za-z0-9_$#@]*
                )?
                $");

            if (!match.Success)
            {
                return null;
            }

            string schemaName =
                CleanIdentifier(match.Groups["schema"].Value);

            string prefix =
                CleanIdentifier(match.Groups["prefix"].Value);

            if (string.IsNullOrWhiteSpace(schemaName))
            {
                return null;
            }

            return new SqlFunctionCompletionContext
            {
                Schema = schemaName,
                Prefix = prefix,
                SearchText = schemaName + "." + prefix,
                IsSchemaSearch = false
            };
        }

        /// <summary>
        /// Trims the value, then removes at most one leading '[' and one trailing ']'; blank input
        /// becomes empty.
        /// </summary>
        private static string CleanIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            value = value.Trim();

            if (value.StartsWith("["))
            {
                value = value.Substring(1);
            }

            if (value.EndsWith("]"))
            {
                value = value.Substring(
                    0,
                    value.Length - 1);
            }

            return value;
        }
    }
}
