/*
 * Renders a selection as the rows of a T-SQL VALUES clause: the word VALUES, then one
 * parenthesised, comma-separated line per row, with lines joined by a comma and newline and no
 * closing semicolon. Null cells become NULL. Text, date, Guid and time types get single quotes
 * with doubled inner quotes, and other types are written as raw grid text.
 */
using System;
using System.Collections.Generic;

namespace selreLor.CopyAs.Formatters
{
    internal static class SqlValuesFormatter
    {
        public static string Format(
            CopyAsSelection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            if (selection.Columns.Count == 0 ||
                selection.Rows.Count == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>();

            foreach (var row in selection.Rows)
            {
                var values = new List<string>();

                // Cells pair with columns by index, so each row must hold one cell per column.
                for (int i = 0;
                     i < selection.Columns.Count;
                     i++)
                {
                    var column = selection.Columns[i];
                    var cell = row[i];

                    values.Add(
                        FormatValue(
                            cell,
                            column.DataType));
                }

                // Two columns with cells 1 and O'Brien give the line (1, 'O''Brien') indented four
                // spaces.
                lines.Add(
                    "    (" +
                    string.Join(", ", values) +
                    ")");
            }

            return
                "VALUES" +
                Environment.NewLine +
                string.Join(
                    "," + Environment.NewLine,
                    lines);
        }

        private static string FormatValue(
            CopyAsCell cell,
            Type dataType)
        {
            if (cell.IsNull)
                return "NULL";

            if (IsQuotedType(dataType))
            {
                return
                    "'" +
                    cell.Value.Replace("'", "''") +
                    "'";
            }

            return cell.Value;
        }

        private static bool IsQuotedType(Type dataType)
        {
            // A null DataType is quoted, so an unknown type is handled as text.
            if (dataType == null)
                return true;

            return
                dataType == typeof(string) ||
                dataType == typeof(char) ||
                dataType == typeof(DateTime) ||
                dataType == typeof(DateTimeOffset) ||
                dataType == typeof(Guid) ||
                dataType == typeof(TimeSpan);
        }
    }
}
