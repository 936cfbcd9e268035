/*
 * Finds every schema-qualified object named after FROM, UPDATE or a JOIN in SQL text, and returns
 * it with its optional alias and with outer brackets removed. Matches run left to right, so the
 * list follows text order and keeps repeats. A single-part name such as FROM Orders is never
 * returned, because the object group requires a dot. Null, empty or whitespace input yields an
 * empty list.
 */
namespace selreLor.Autocomplete
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    internal static class SqlTableReferenceParser
    {
        public static List<SqlTableReference> Parse(string sql)
        {
            var result = new List<SqlTableReference>();

            if (string.IsNullOrWhiteSpace(sql))
            {
                return result;
            }

            // The negative lookahead stops a following keyword from being read as an alias. For
            // FROM dbo.Orders o JOIN dbo.Lines AS l ON, the aliases are o and l, while FROM
            // dbo.Orders WHERE gives an empty alias. The AS entry keeps AS itself from becoming
            // the alias when AS x follows.
            const string pattern = @"
                \b
                (?:
                    FROM
                    |
                    UPDATE
                    |
                    (?:(?:INNER|LEFT|RIGHT|FULL|CROSS)\s+)?JOIN
                )
                \s+
                (?<object>
                    (?:\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_$#@]*)
                    \s*\.\s*
                    (?:\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_$#@]*)
                )
                (?:
                    \s+
                    (?:AS\s+)?
                    (?<alias>
                        \[[^\]]+\]
                        |
                        (?!
                            INNER\b
                            |
                            LEFT\b
                            |
                            RIGHT\b
                            |
                            FULL\b
                            |
                            CROSS\b
                            |
                            JOIN\b
                            |
                            ON\b
                            |
                            WHERE\b
                            |
                            GROUP\b
                            |
                            ORDER\b
                            |
                            HAVING\b
                            |
                            SET\b
                            |
                            WITH\b
                            |
                            OUTER\b
                            |
                            APPLY\b
                            |
                            AS\b
                        )
                        [A-Za-z_][A-Za-z0-9_$#@]*
                    )
                )?
                ";

            // IgnorePatternWhitespace makes the pattern's layout and line breaks insignificant.
            // IgnoreCase lets keywords and the lookahead list match in any case.
            var options =
                RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace |
                RegexOptions.CultureInvariant;

            foreach (Match match in Regex.Matches(sql, pattern, options))
            {
                var objectName = match.Groups["object"].Value;

                // An unmatched alias group yields an empty string. AliasText keeps the brackets as
                // written, so [o] gives AliasText "[o]" and Alias "o".
                var aliasText = match.Groups["alias"].Value.Trim();
                var alias = RemoveBrackets(aliasText);

                // A bracketed part that contains a dot, as in [my.db].Orders, splits into three
                // pieces and is skipped.
                var parts = objectName.Split('.');

                if (parts.Length != 2)
                {
                    continue;
                }

                var schemaName = RemoveBrackets(parts[0].Trim());
                var tableName = RemoveBrackets(parts[1].Trim());

                // A bracketed blank such as [ ].Orders strips to whitespace and is dropped here.
                if (string.IsNullOrWhiteSpace(schemaName) ||
                    string.IsNullOrWhiteSpace(tableName))
                {
                    continue;
                }

                result.Add(new SqlTableReference
                {
                    SchemaName = schemaName,
                    ObjectName = tableName,
                    Alias = alias,
                    AliasText = aliasText
                });
            }

            return result;
        }

        /// <summary>
        /// Trims the value and removes one outer pair of brackets. Null, empty or whitespace values
        /// come back unchanged.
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
