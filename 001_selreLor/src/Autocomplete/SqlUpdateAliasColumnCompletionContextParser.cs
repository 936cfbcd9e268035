/*
 * Detects a caret after name. inside UPDATE name SET, where the name before the dot equals the
 * single-word update target. It returns that name, the partial column and the full statement; any
 * other shape returns null.
 */
namespace selreLor.Autocomplete
{
    using System;
    using System.Text.RegularExpressions;

    internal static class SqlUpdateAliasColumnCompletionContextParser
    {
        public static SqlUpdateAliasColumnCompletionContext Parse(
            string currentStatementBeforeCaret,
            string fullStatement)
        {
            if (string.IsNullOrWhiteSpace(currentStatementBeforeCaret))
            {
                return null;
            }

            // The target must be one unbracketed word followed directly by SET, so UPDATE
            // dbo.Orders SET fails. UPDATE o SET o.Na yields prefix Na, and a bare o. yields an
            // empty prefix.
            const string pattern = @"
                ^\s*
                UPDATE\s+
                (?<target>[A-Za-z_][A-Za-z0-9_$#@]*)
                \s+
                SET
                [\s\S]*?
                (?<alias>[A-Za-z_][A-Za-z0-9_$#@]*)
                \.
                (?<prefix>[A-Za-z_][A-Za-z0-9_$#@]*)?
                $
                ";

            var match = Regex.Match(
                currentStatementBeforeCaret,
                pattern,
                RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace |
                RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return null;
            }

            var targetName =
                match.Groups["target"].Value;

            var aliasName =
                match.Groups["alias"].Value;

            // The names are compared ignoring case, so UPDATE o SET O.x matches while UPDATE o SET
            // p.x returns null.
            if (!string.Equals(
                    targetName,
                    aliasName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // StatementText takes fullStatement, not the text before the caret that was matched.
            return new SqlUpdateAliasColumnCompletionContext
            {
                Alias = aliasName,
                Prefix = match.Groups["prefix"].Value,
                StatementText = fullStatement
            };
        }
    }
}
