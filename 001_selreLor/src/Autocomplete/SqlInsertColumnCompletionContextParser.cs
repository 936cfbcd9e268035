/*
 * Recognizes an INSERT INTO statement whose column list is still open and splits that list into
 * the finished column names and the partial name being typed. Returns null when the text does not
 * fit this shape. Square brackets are stripped from every name, and the database part is optional.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlInsertColumnCompletionContextParser
    {
        public static SqlInsertColumnCompletionContext Parse(string statementText)
        {
            if (string.IsNullOrWhiteSpace(statementText))
            {
                return null;
            }

            // The statement must start with INSERT INTO and a schema-qualified target followed by
            // "(". Everything after "(" up to the end is captured when no ")" closes it, so the
            // caret sits inside the column list.
            Match match = Regex.Match(
                statementText,
                @"
                ^\s*
                INSERT\s+INTO\s+
                (?:
                    (?<database>\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_$#@]*)
                    \s*\.\s*
                )?
                (?<schema>\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_$#@]*)
                \s*\.\s*
                (?<object>\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_$#@]*)
                \s*
                \(
                (?<columns>[^)]*)
                $
                ",
                RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return null;
            }

            string columnsPart = match.Groups["columns"].Value;
            // Every piece except the last is a finished column, and the last piece is the prefix.
            // For example, "INSERT INTO dbo.Orders (Id, [Name], Cu" gives used columns Id and Name
            // and prefix "Cu". A bare "(" gives no used columns and an empty prefix.
            string[] parts = columnsPart.Split(',');

            List<string> usedColumns = new List<string>();

            for (int i = 0; i < parts.Length - 1; i++)
            {
                string columnName = RemoveBrackets(parts[i].Trim());

                // Blank pieces, as between the commas of "Id,,", are dropped.
                if (!string.IsNullOrWhiteSpace(columnName))
                {
                    usedColumns.Add(columnName);
                }
            }

            string prefix = string.Empty;

            if (parts.Length > 0)
            {
                prefix = RemoveBrackets(parts[parts.Length - 1].Trim());
            }

            return new SqlInsertColumnCompletionContext
            {
                DatabaseName = RemoveBrackets(match.Groups["database"].Value),
                SchemaName = RemoveBrackets(match.Groups["schema"].Value),
                ObjectName = RemoveBrackets(match.Groups["object"].Value),
                Prefix = prefix,
                UsedColumns = usedColumns
            };
        }

        /// <summary>
        /// Trims the value and removes one outer pair of square brackets, so " [Order Id] " becomes
        /// "Order Id". Null or blank input is returned unchanged.
        /// </summary>
        private static string RemoveBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = value.Trim();

            if (value.StartsWith("[") && value.EndsWith("]") && value.Length >= 2)
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }
    }
}
