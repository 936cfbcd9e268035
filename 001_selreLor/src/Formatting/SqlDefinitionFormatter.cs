/*
 * Produces a complete ALTER script for a database object from its stored definition. `Format`
 * writes a USE statement, a banner with the object type, name and `DatabaseDate`, the ANSI_NULLS
 * and QUOTED_IDENTIFIER settings, the definition rewritten from CREATE to ALTER, and a closing GO.
 * When the company-header flag is on, it builds a dashed header block from values found in the
 * original definition's header or from the object's user and date, then replaces the definition's
 * first such block or puts one on top.
 */
using selreLor.Metadata;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace selreLor.Formatting
{
    internal static class SqlDefinitionFormatter
    {
        public static string Format(SqlObjectDefinition obj)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"USE [{obj.DatabaseName}]");
            sb.AppendLine("GO");
            sb.AppendLine();
            sb.AppendLine("/******");
            sb.AppendLine($"Object:  {GetObjectTypeName(obj.ObjectType)} [{obj.SchemaName}].[{obj.ObjectName}]    " +
                $"Script Date: {obj.DatabaseDate:dd.MM.yyyy HH:mm:ss} ");
            sb.AppendLine("This script created by selreLor");
            sb.AppendLine("******/");
            sb.AppendLine();
            sb.AppendLine("SET ANSI_NULLS ON");
            sb.AppendLine("GO");
            sb.AppendLine("SET QUOTED_IDENTIFIER ON");
            sb.AppendLine("GO");
            sb.AppendLine();

            // Conversion runs before the header step; the header values themselves are parsed from
            // the unconverted `obj.Definition`.
            var definition = ConvertToAlter(obj.Definition);

            // The flag is read from the current settings at each call.
            if (Features.FeatureFlags.EnableCompanyDefinitionHeader)
            {
                var header = BuildCompanyHeader(obj);
                definition = ReplaceOrInsertHeader(definition, header);
            }

            sb.Append(definition.Trim());
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("GO");

            return sb.ToString();
        }

        /// <summary>
        /// Whitespace, line comments and block comments at the start of a definition.
        /// </summary>
        private const string LeadingCommentsPattern = @"^((?:\s|--[^\r\n]*|/\*[\s\S]*?\*/)*)";

        /// <summary>
        /// Only a leading CREATE or CREATE OR ALTER of a procedure, view, function or trigger is
        /// rewritten, because the pattern is anchored with ^ and has no Multiline option; only
        /// whitespace and comments may stand before it. CREATE inside the body is left alone.
        /// </summary>
        public static string ConvertToAlter(string definition)
        {
            // Null or blank definitions are returned as they are.
            if (string.IsNullOrWhiteSpace(definition))
            {
                return definition;
            }

            // At most one of the two rewrites applies. For example, "-- note\nCREATE OR ALTER PROC
            // x" becomes "-- note\nALTER PROC x". $1 keeps the leading comments and $2 keeps the
            // object keyword as written, PROC or PROCEDURE, in its original case.
            definition = Regex.Replace(
                definition,
                LeadingCommentsPattern + @"CREATE\s+OR\s+ALTER\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                "$1ALTER $2",
                RegexOptions.IgnoreCase);

            // After the first rewrite no leading CREATE remains, so this pass only catches a plain
            // CREATE.
            definition = Regex.Replace(
                definition,
                LeadingCommentsPattern + @"CREATE\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                "$1ALTER $2",
                RegexOptions.IgnoreCase);

            return definition;
        }

        /// <summary>
        /// Each value is the first match found anywhere in the definition, not only at its top; a
        /// value not found stays null.
        /// </summary>
        private static ExistingHeader ParseExistingHeader(string definition)
        {
            return new ExistingHeader
            {
                Author = GetHeaderValue(definition, "Author"),
                CreateDate = GetHeaderValue(definition, "Create date"),
                Description = GetHeaderValue(definition, "Description"),
                Exec = GetExistingExec(definition)
            };
        }

        private sealed class ExistingHeader
        {
            public string Author { get; set; }
            public string CreateDate { get; set; }
            public string Description { get; set; }
            public string Exec { get; set; }
        }

        private static string GetHeaderValue(string text, string key)
        {
            // Multiline and case-insensitive, it matches lines such as "-- Description : Loads
            // rows" and captures "Loads rows" without trailing spaces.
            var pattern = @"(?im)^\s*--\s*" + Regex.Escape(key) + @"\s*:\s*(.*?)\s*$";
            var match = Regex.Match(text, pattern);

            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static string GetExistingExec(string definition)
        {
            if (string.IsNullOrWhiteSpace(definition))
            {
                return null;
            }

            // Matches a "-- EXEC" line plus the "--" lines that directly follow it. The lookahead
            // stops before a "-- ====" separator line, so a multi-line example is kept whole but
            // the header's closing line is not.
            var pattern = @"(?ims)^[ \t]*--[ \t]*EXEC\b[^\r\n]*(?:\r?\n(?![ \t]*--[ \t]*=+\s*$)[ \t]*--[^\r\n]*)*";

            var match = Regex.Match(definition, pattern);

            if (!match.Success)
            {
                return null;
            }

            return match.Value.TrimEnd();
        }

        /// <summary>
        /// Existing Author, Create date and Description survive a rescript; the author is
        /// upper-cased. Update user and Update date are always rewritten from the object's current
        /// user and date.
        /// </summary>
        private static string BuildCompanyHeader(SqlObjectDefinition obj)
        {
            var existing = ParseExistingHeader(obj.Definition);

            var author = !string.IsNullOrWhiteSpace(existing.Author)
                ? existing.Author.ToUpperInvariant()
                : obj.DatabaseUser.ToUpperInvariant();

            var createDate = !string.IsNullOrWhiteSpace(existing.CreateDate)
                ? existing.CreateDate
                : obj.DatabaseDate.ToString("dd.MM.yyyy HH:mm");

            var description = !string.IsNullOrWhiteSpace(existing.Description)
                ? existing.Description
                : "<Description>";

            string execComment = null;

            // Only an object type of "P", trimmed and compared case-insensitively, gets an EXEC
            // line.
            if (string.Equals(obj.ObjectType?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
            {
                execComment = !string.IsNullOrWhiteSpace(existing.Exec)
                    ? existing.Exec
                    : BuildExampleExec(obj);
            }

            var sb = new StringBuilder();

            sb.AppendLine("-- =============================================");
            sb.AppendLine("-- Author\t\t: " + author);
            sb.AppendLine("-- Create date\t: " + createDate);
            sb.AppendLine("-- Update user\t: " + obj.DatabaseUser.ToUpperInvariant());
            sb.AppendLine("-- Update date\t: " + obj.DatabaseDate.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("-- Description\t: " + description);

            if (!string.IsNullOrWhiteSpace(execComment))
            {
                // A kept existing example already carries its "--" prefixes, possibly across
                // several lines. A generated one does not, so it gets "-- " here.
                if (execComment.TrimStart().StartsWith("--"))
                {
                    sb.AppendLine(execComment);
                }
                else
                {
                    sb.AppendLine("-- " + execComment);
                }
            }

            // Closing with the same separator line lets `ReplaceOrInsertHeader` find this block on
            // a later run and replace it, so headers do not pile up.
            sb.Append("-- =============================================");
            sb.AppendLine();

            return sb.ToString();
        }

        private static string ReplaceOrInsertHeader(string definition, string newHeader)
        {
            // Takes the first pair of separator lines anywhere in the definition, with the lazy
            // .*? stopping at the nearest closing line, and replaces everything between them as
            // well as both lines themselves.
            var match = Regex.Match(
                definition,
                @"(?ms)^[ \t]*--\s*=+\s*\r?\n.*?^[ \t]*--\s*=+\s*$");

            if (match.Success)
            {
                return definition.Substring(0, match.Index)
                    + newHeader
                    + definition.Substring(match.Index + match.Length);
            }

            // With no existing header, the new one goes first. Since it already ends with a
            // newline, the extra NewLine leaves a blank line before the code.
            return newHeader
                + Environment.NewLine
                + definition.TrimStart();
        }

        private static string BuildExampleExec(SqlObjectDefinition obj)
        {
            var sb = new StringBuilder();

            sb.Append("EXEC ");
            sb.Append(obj.SchemaName);
            sb.Append(".");
            sb.Append(obj.ObjectName);

            // Without parameters the result is just "EXEC schema.name".
            if (obj.Parameters == null || obj.Parameters.Count == 0)
            {
                return sb.ToString();
            }

            sb.Append(" ");

            for (var i = 0; i < obj.Parameters.Count; i++)
            {
                var p = obj.Parameters[i];

                if (i > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(p.Name);
                sb.Append(" = ");
                sb.Append(GetExampleValue(p.TypeName));

                if (p.IsOutput)
                {
                    sb.Append(" OUTPUT");
                }
            }

            return sb.ToString();
        }

        private static string GetExampleValue(string typeName)
        {
            // Matching is case-insensitive on bare type names only; any other text falls through
            // to NULL.
            switch (typeName?.ToLowerInvariant())
            {
                case "varchar":
                case "nvarchar":
                case "char":
                case "text":
                case "nchar":
                case "ntext":
                case "xml":
                    return "''";

                case "datetime":
                case "date":
                case "datetime2":
                case "smalldatetime":
                case "datetimeoffset":
                    // Uses today's date in yyyyMMdd with the invariant culture, a form SQL Server
                    // reads the same way under any language setting.
                    return "'" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'";

                case "uniqueidentifier":
                    return "'" + Guid.Empty + "'";

                case "bit":
                    return "0";

                case "tinyint":
                case "decimal":
                case "numeric":
                case "smallint":
                case "real":
                case "float":
                case "money":
                case "int":
                case "bigint":
                case "smallmoney":
                    return "0";

                case "varbinary":
                case "binary":
                    return "0x";

                // Any type not listed here, including null, gets NULL as its example value. EXEC
                // takes only constants and variables, so dates and GUIDs get literals.
                default:
                    return "NULL";
            }
        }

        private static string GetObjectTypeName(string objectType)
        {
            // The code is trimmed and upper-cased before matching, so "p " maps like "P"; null and
            // unknown codes give "Object".
            switch (objectType?.Trim().ToUpperInvariant())
            {
                case "P":
                    return "StoredProcedure";

                case "V":
                    return "View";

                case "FN":
                case "IF":
                case "TF":
                    return "Function";

                case "TR":
                    return "Trigger";

                default:
                    return "Object";
            }
        }
    }
}
