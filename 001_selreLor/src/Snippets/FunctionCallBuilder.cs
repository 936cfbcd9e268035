/*
 * Builds a SQL function-call snippet from a definition's parameters. Each parameter gets its own
 * line holding its default value, or a placeholder chosen from its type name, followed by a
 * comment giving the parameter name and declaration. All value lines are built first, so the
 * widest one can set a shared column for those comments.
 */
using System.Linq;
using System.Text;
using selreLor.Metadata;

namespace selreLor.Snippets
{
    internal static class FunctionCallBuilder
    {
        public static string Build(
            SqlObjectDefinition obj,
            string writtenFunctionName)
        {
            // A null parameter list is treated as empty, so the method still returns a call with
            // empty parentheses.
            var parameters = obj.Parameters ?? Enumerable.Empty<SqlParameterInfo>().ToList();

            StringBuilder sb = new StringBuilder();

            sb.Append(writtenFunctionName);
            sb.Append("(");

            // With no parameters the whole call stays on one line, as the written name followed
            // directly by ().
            if (parameters.Count == 0)
            {
                sb.Append(")");
                return sb.ToString();
            }

            sb.AppendLine();

            var parameterLines = parameters
                .Select((parameter, index) =>
                {
                    string value =
                        !string.IsNullOrWhiteSpace(parameter.DefaultValue)
                            ? parameter.DefaultValue
                            : GetExampleValue(parameter.TypeName);

                    // Every value except the last gets a trailing comma, and that comma counts
                    // toward the width used for alignment below.
                    if (index < parameters.Count - 1)
                    {
                        value += ",";
                    }

                    return value;
                })
                .ToList();

            int alignmentWidth = parameterLines.Max(x => x.Length) + 2;

            for (int i = 0; i < parameters.Count; i++)
            {
                SqlParameterInfo parameter = parameters[i];

                sb.Append("    ");
                sb.Append(parameterLines[i].PadRight(alignmentWidth));

                sb.Append("-- ");
                sb.Append(parameter.Name);
                sb.Append(" ");
                sb.Append(parameter.TypeDeclaration.ToUpperInvariant());

                sb.AppendLine();
            }

            // The closing parenthesis lands on its own line because each parameter line already
            // ended with a line break.
            sb.Append(")");

            return sb.ToString();
        }

        private static string GetExampleValue(string typeName)
        {
            // Matching ignores case but does not trim spaces. A null type name, or any name not
            // listed, falls to the default and yields NULL.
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
                    return "GETDATE()";

                case "time":
                    return "'00:00:00'";

                case "uniqueidentifier":
                    return "NEWID()";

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

                default:
                    return "NULL";
            }
        }
    }
}
