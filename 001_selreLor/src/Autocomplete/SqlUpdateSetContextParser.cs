/*
 * Matches UPDATE target SET followed by any text, and takes the qualifier and partial identifier
 * that touch the end. The qualifier is not compared with Target here.
 */
namespace selreLor.Autocomplete
{
    using System.Text.RegularExpressions;

    internal static class SqlUpdateSetContextParser
    {
        public static SqlUpdateSetContext Parse(string statementText)
        {
            if (string.IsNullOrWhiteSpace(statementText))
            {
                return null;
            }

            // The lazy middle grows until the tail fits. UPDATE t SET a = 1, t.Na gives qualifier
            // t and prefix Na, and UPDATE t SET Na gives no qualifier. A trailing space still
            // leaves the last word as the prefix.
            const string pattern = @"
                ^\s*
                UPDATE\s+
                (?<target>[A-Za-z_][A-Za-z0-9_$#@]*)
                \s+
                SET
                [\s\S]*?
                (?:
                    (?<qualifier>[A-Za-z_][A-Za-z0-9_$#@]*)\.
                )?
                (?<prefix>[A-Za-z_][A-Za-z0-9_$#@]*)?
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

            var qualifier =
                match.Groups["qualifier"].Value;

            // HasQualifier is true only when the qualifier is not blank.
            return new SqlUpdateSetContext
            {
                Target = match.Groups["target"].Value,
                Qualifier = qualifier,
                Prefix = match.Groups["prefix"].Value,
                HasQualifier = !string.IsNullOrWhiteSpace(qualifier)
            };
        }
    }
}
