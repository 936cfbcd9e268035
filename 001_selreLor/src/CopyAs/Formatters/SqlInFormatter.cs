/*
 * Renders a one-column selection as a T-SQL IN list. Each cell becomes NULL, a single-quoted
 * literal or its raw text. The values are placed fifteen per line inside IN ( ... ), and every
 * line but the last ends in a comma.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace selreLor.CopyAs.Formatters
{
    internal static class SqlInFormatter
    {
        private const int ItemsPerLine = 15;

        public static string Format(
            CopyAsSelection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            // Zero or several columns throw, and a column with no rows gives an empty string.
            if (selection.Columns.Count != 1)
                throw new InvalidOperationException(
                    "SQL IN için tek sütun seçilmelidir.");

            if (selection.Rows.Count == 0)
                return string.Empty;

            var column = selection.Columns[0];

            var values = selection.Rows
                .Select(row =>
                    FormatValue(
                        row[0],
                        column.DataType))
                .ToList();

            var lines = new List<string>();

            // Duplicate values are kept, and 20 values give one line of 15 and one line of 5.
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

            return
                "IN (" +
                Environment.NewLine +
                string.Join(
                    "," + Environment.NewLine,
                    lines) +
                Environment.NewLine +
                ")";
        }

        private static string FormatValue(
            CopyAsCell cell,
            Type dataType)
        {
            if (cell.IsNull)
                return "NULL";

            // Quote doubling turns O'Brien into 'O''Brien'. Other types, such as numbers and bool,
            // are written as the grid text unchanged.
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
            // A column with no known type is quoted, so its text is handled as a string.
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
