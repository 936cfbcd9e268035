/*
 * Renders a one-column selection as C# source for a List initializer. Format maps the column's
 * .NET type to a C# type name through GetCSharpTypeName and makes it nullable when needed. It
 * turns every cell into a literal with FormatValue and lays the literals out fifteen per line
 * inside new List<T> { ... };. EscapeString makes grid text fit inside a double-quoted literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace selreLor.CopyAs.Formatters
{
    internal static class CSharpListFormatter
    {
        private const int ItemsPerLine = 15;

        public static string Format(
            CopyAsSelection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            // Zero or several columns throw, while a one-column selection with no rows gives an
            // empty string instead of an empty initializer.
            if (selection.Columns.Count != 1)
                throw new InvalidOperationException(
                    "C# List için tek sütun seçilmelidir.");

            if (selection.Rows.Count == 0)
                return string.Empty;

            var column = selection.Columns[0];

            // A null DataType matches none of the checks in GetCSharpTypeName and is typed as
            // string.
            var type = GetCSharpTypeName(column.DataType);

            // Every mapped type but string is a value type, which takes a null only as nullable.
            if (type != "string" && selection.Rows.Any(row => row[0].IsNull))
                type += "?";

            var values = selection.Rows
                .Select(row =>
                    FormatValue(
                        row[0],
                        column.DataType))
                .ToList();

            var lines = new List<string>();

            // With 32 values, i takes 0, 15 and 30, giving lines of 15, 15 and 2 values; every
            // line except the last is followed by a comma.
            for (int i = 0;
                 i < values.Count;
                 i += ItemsPerLine)
            {
                lines.Add(
                    "    " +
                    string.Join(
                        ", ",
                        values.Skip(i)
                              .Take(ItemsPerLine)));
            }

            // For the values 1, 2 and 3 of an int column the result is four lines: new List<int>,
            // then {, then the three values indented four spaces, then };.
            return
                "new List<" + type + ">" + Environment.NewLine +
                "{" +
                Environment.NewLine +
                string.Join(
                    "," + Environment.NewLine,
                    lines) +
                Environment.NewLine +
                "};";
        }

        private static string FormatValue(
            CopyAsCell cell,
            Type dataType)
        {
            // "null" is emitted regardless of the element type; Format makes a value-type list
            // nullable, such as List<int?>, when the selection contains nulls.
            if (cell.IsNull)
                return "null";

            // Unmapped types are typed as string, so their values are quoted too.
            if (GetCSharpTypeName(dataType) == "string" ||
                dataType == typeof(char))
            {
                return
                    "\"" +
                    EscapeString(cell.Value) +
                    "\"";
            }

            if (dataType == typeof(bool))
            {
                // Only "1" or "true" in any case gives true; any other text, such as "0" or "yes",
                // gives false.
                return cell.Value == "1" ||
                       cell.Value.Equals(
                           "true",
                           StringComparison.OrdinalIgnoreCase)
                    ? "true"
                    : "false";
            }

            if (dataType == typeof(Guid))
            {
                return
                    "new Guid(\"" +
                    EscapeString(cell.Value) +
                    "\")";
            }

            // The emitted call parses the grid text when the generated code runs, so the text is
            // read with that program's current culture.
            if (dataType == typeof(DateTime))
            {
                return
                    "DateTime.Parse(\"" +
                    EscapeString(cell.Value) +
                    "\")";
            }

            // A decimal or float literal needs its suffix, since a bare fractional literal is a
            // double. Other numeric types are emitted as raw text.
            if (dataType == typeof(decimal))
                return cell.Value + "m";

            if (dataType == typeof(float))
                return cell.Value + "f";

            // Integer types and double are emitted as the grid text unchanged.
            return cell.Value;
        }

        private static string GetCSharpTypeName(Type dataType)
        {
            if (dataType == typeof(string))
                return "string";

            if (dataType == typeof(char))
                return "char";

            if (dataType == typeof(byte))
                return "byte";

            if (dataType == typeof(short))
                return "short";

            if (dataType == typeof(int))
                return "int";

            if (dataType == typeof(long))
                return "long";

            if (dataType == typeof(float))
                return "float";

            if (dataType == typeof(double))
                return "double";

            if (dataType == typeof(decimal))
                return "decimal";

            if (dataType == typeof(bool))
                return "bool";

            if (dataType == typeof(Guid))
                return "Guid";

            if (dataType == typeof(DateTime))
                return "DateTime";

            return "string";
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes and control characters
        /// are not doubled again; for example C:\x"y becomes C:\\x\"y. A null value gives an empty
        /// string, and so an empty quoted literal.
        /// </summary>
        private static string EscapeString(string value)
        {
            if (value == null)
                return string.Empty;

            return
                value.Replace("\\", "\\\\")
                     .Replace("\"", "\\\"")
                     .Replace("\r", "\\r")
                     .Replace("\n", "\\n")
                     .Replace("\t", "\\t");
        }
    }
}
