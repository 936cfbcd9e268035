/*
 * Renders a selection as CSV text: a header line of column names, then one line per row with
 * comma-separated fields, with lines joined by the platform newline. Null cells and empty text
 * both become empty fields, and a selection with columns but no rows yields the header line only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace selreLor.CopyAs.Formatters
{
    internal static class CsvFormatter
    {
        public static string Format(
            CopyAsSelection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            if (selection.Columns.Count == 0)
                return string.Empty;

            var lines = new List<string>();

            lines.Add(
                string.Join(
                    ",",
                    selection.Columns
                        .Select(column =>
                            Escape(column.Name))));

            foreach (var row in selection.Rows)
            {
                var values = new List<string>();

                foreach (var cell in row)
                {
                    values.Add(
                        cell.IsNull
                            ? string.Empty
                            : Escape(cell.Value));
                }

                lines.Add(string.Join(",", values));
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote, carriage return or line feed, and
        /// doubles any inner quotes, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string Escape(string value)
        {
            if (value == null)
                return string.Empty;

            if (value.Contains(",") ||
                value.Contains("\"") ||
                value.Contains("\r") ||
                value.Contains("\n"))
            {
                return
                    "\"" +
                    value.Replace("\"", "\"\"") +
                    "\"";
            }

            return value;
        }
    }
}
