/*
 * Turns a stored procedure's metadata into an EXEC statement template. Output parameters are
 * declared first as variables of their declared type, and the EXEC line uses the procedure name
 * exactly as written. Each parameter then gets its own indented 'name = value' line. The value is
 * the parameter itself with OUTPUT for output parameters, otherwise its default value if it has
 * one, otherwise an example literal for its type. If there are output parameters, a SELECT of
 * those variables follows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using selreLor.Metadata;

namespace selreLor.Snippets
{
    internal static class StoredProcedureExecBuilder
    {
        public static string Build(SqlObjectDefinition obj, string writtenProcedureName)
        {
            // A null Parameters list is treated as empty, which gives the single line 'EXEC
            // name;'.
            var allParameters = obj.Parameters ?? Enumerable.Empty<SqlParameterInfo>().ToList();
            var outputParameters = allParameters.Where(p => p.IsOutput).ToList();

            var sb = new StringBuilder();

            foreach (var p in outputParameters)
            {
                sb.Append("DECLARE ");
                sb.Append(p.Name);
                sb.Append(" ");
                sb.Append(p.TypeDeclaration);
                sb.AppendLine(";");
            }

            // A blank line separates the declarations from the EXEC line.
            if (outputParameters.Count > 0)
                sb.AppendLine();

            sb.Append("EXEC ");
            sb.Append(writtenProcedureName);

            if (allParameters.Count == 0)
            {
                sb.Append(";");
                return sb.ToString();
            }

            sb.AppendLine();

            // For example, @Id int and an output @Total money give '    @Id = 0,' and '    @Total
            // = @Total OUTPUT' under the EXEC line.
            for (var i = 0; i < allParameters.Count; i++)
            {
                var p = allParameters[i];
                sb.Append("    ");
                sb.Append(p.Name);
                sb.Append(" = ");

                if (p.IsOutput)
                {
                    // Output parameters pass the variable of the same name declared above.
                    sb.Append(p.Name);
                    sb.Append(" OUTPUT");
                }
                else if (!string.IsNullOrWhiteSpace(p.DefaultValue))
                {
                    sb.Append(p.DefaultValue);
                }
                else
                {
                    sb.Append(GetExampleValue(p.TypeName));
                }

                if (i < allParameters.Count - 1)
                    sb.Append(",");

                sb.AppendLine();
            }

            // Puts ';' just before the final line break the loop wrote, ending the last parameter
            // line; '    @Total = @Total OUTPUT' becomes '    @Total = @Total OUTPUT;'.
            if (sb.Length >= Environment.NewLine.Length)
                sb.Insert(sb.Length - Environment.NewLine.Length, ";");

            if (outputParameters.Count > 0)
            {
                // The last parameter line already ends with a line break, so this adds one blank
                // line before SELECT.
                sb.AppendLine();
                sb.Append("SELECT ");

                for (var i = 0; i < outputParameters.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");

                    sb.Append(outputParameters[i].Name);
                }

                sb.Append(";");
            }

            // TrimEnd drops the trailing line break that remains when no SELECT follows.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Matches the type name case-insensitively. Unknown or null types give NULL. EXEC takes
        /// only constants and variables, so dates and GUIDs get literals, not function calls.
        /// </summary>
        private static string GetExampleValue(string typeName)
        {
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
                    // Uses today's date in the unseparated yyyyMMdd form with invariant digits, a
                    // literal that SQL Server reads the same way regardless of language settings.
                    return "'" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'";
                case "time":
                    return "'00:00:00'";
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
                    // '0x' is an empty binary literal.
                    return "0x";
                default:
                    return "NULL";
            }
        }
    }
}
