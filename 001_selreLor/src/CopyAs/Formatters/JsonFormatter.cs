/*
 * Renders a selection as indented JSON text. Format sends a one-column selection to
 * FormatSingleColumn, which writes an array of bare values, and any wider selection to
 * FormatMultipleColumns, which writes an array of objects keyed by column name. Both use
 * FormatValue to choose between a raw number, true or false, null or a quoted string, and Escape
 * for string content.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace selreLor.CopyAs.Formatters
{
    internal static class JsonFormatter
    {
        public static string Format(
            CopyAsSelection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            // With no columns or no rows the output is an empty string rather than [].
            if (selection.Columns.Count == 0 ||
                selection.Rows.Count == 0)
            {
                return string.Empty;
            }

            if (selection.Columns.Count == 1)
                return FormatSingleColumn(selection);

            return FormatMultipleColumns(selection);
        }

        private static string FormatSingleColumn(
            CopyAsSelection selection)
        {
            var column = selection.Columns[0];

            var items = new List<string>();

            // Each value goes on its own line indented two spaces, so a column holding 1 and 2
            // gives four lines: [, then 1 with a trailing comma, then 2, then ].
            foreach (var row in selection.Rows)
            {
                items.Add(
                    "  " +
                    FormatValue(
                        row[0],
                        column.DataType));
            }

            return
                "[" +
                Environment.NewLine +
                string.Join(
                    "," + Environment.NewLine,
                    items) +
                Environment.NewLine +
                "]";
        }

        private static string FormatMultipleColumns(
            CopyAsSelection selection)
        {
            var rows = new List<string>();

            foreach (var row in selection.Rows)
            {
                var properties = new List<string>();

                // Cells pair with columns by index, so each row must hold one cell per column.
                // Keys come straight from the column names, so two columns with the same name
                // produce the same key twice in one object.
                for (int i = 0;
                     i < selection.Columns.Count;
                     i++)
                {
                    var column = selection.Columns[i];
                    var cell = row[i];

                    properties.Add(
                        "    \"" +
                        Escape(column.Name) +
                        "\": " +
                        FormatValue(
                            cell,
                            column.DataType));
                }

                // Objects are indented two spaces and their properties four.
                rows.Add(
                    "  {" +
                    Environment.NewLine +
                    string.Join(
                        "," + Environment.NewLine,
                        properties) +
                    Environment.NewLine +
                    "  }");
            }

            return
                "[" +
                Environment.NewLine +
                string.Join(
                    "," + Environment.NewLine,
                    rows) +
                Environment.NewLine +
                "]";
        }

        private static string FormatValue(
            CopyAsCell cell,
            Type dataType)
        {
            if (cell.IsNull)
                return "null";

            // Numeric text from the grid is copied unchanged, with no quoting or reformatting.
            if (IsNumericType(dataType))
                return cell.Value;

            if (dataType == typeof(bool))
            {
                // Only "1" or "true" in any case gives true; any other text gives false.
                return cell.Value == "1" ||
                       cell.Value.Equals(
                           "true",
                           StringComparison.OrdinalIgnoreCase)
                    ? "true"
                    : "false";
            }

            // Every other type, including DateTime, Guid and a null DataType, becomes a quoted
            // string of the grid text.
            return "\"" + Escape(cell.Value) + "\"";
        }

        private static bool IsNumericType(Type dataType)
        {
            return
                dataType == typeof(byte) ||
                dataType == typeof(sbyte) ||
                dataType == typeof(short) ||
                dataType == typeof(ushort) ||
                dataType == typeof(int) ||
                dataType == typeof(uint) ||
                dataType == typeof(long) ||
                dataType == typeof(ulong) ||
                dataType == typeof(float) ||
                dataType == typeof(double) ||
                dataType == typeof(decimal);
        }

        private static string Escape(string value)
        {
            if (value == null)
                return string.Empty;

            var builder = new StringBuilder();

            foreach (var c in value)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;

                    case '\\':
                        builder.Append("\\\\");
                        break;

                    case '\r':
                        builder.Append("\\r");
                        break;

                    case '\n':
                        builder.Append("\\n");
                        break;

                    case '\t':
                        builder.Append("\\t");
                        break;

                    default:
                        if (c < 32)
                        {
                            builder.Append(
                                "\\u" +
                                ((int)c)
                                    .ToString("x4"));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
