/*
 * Turns the current selection of a results grid into a CopyAsSelection. Read takes only the first
 * selected block. It reads column names and types from the grid storage's schema rows, then reads
 * each cell's text and, through a separate call, its raw value to tell nulls apart. ReadColumns
 * returns the set of grid columns it left out, and ReadRows must receive that set so every row has
 * exactly one cell per entry in Columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Microsoft.SqlServer.Management.UI.Grid;

namespace selreLor.CopyAs
{
    internal static class CopyAsSelectionReader
    {
        /// <summary>
        /// Returns null for a missing grid or an empty selection; when several blocks are selected,
        /// all but the first are ignored.
        /// </summary>
        public static CopyAsSelection Read(GridControl grid)
        {
            if (grid == null)
                return null;

            var selectedCells = grid.SelectedCells;

            if (selectedCells == null || selectedCells.Count == 0)
                return null;

            var block = selectedCells[0];
            var gridStorage = grid.GridStorage;

            var result = new CopyAsSelection();

            // Block bounds are inclusive: a block with X = 1 and Right = 3 yields grid columns 1,
            // 2 and 3.
            var skippedColumns = ReadColumns(
                result,
                gridStorage,
                block.X,
                block.Right);

            ReadRows(
                result,
                gridStorage,
                block.X,
                block.Right,
                block.Y,
                block.Bottom,
                skippedColumns);

            return result;
        }

        private static HashSet<int> ReadColumns(
            CopyAsSelection result,
            object gridStorage,
            int startColumn,
            int endColumn)
        {
            // GetSchemaRow is found by reflection on the storage's runtime type, public or not,
            // and its absence throws instead of returning a partial result.
            var getSchemaRow =
                gridStorage.GetType()
                    .GetMethod(
                        "GetSchemaRow",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

            if (getSchemaRow == null)
            {
                throw new InvalidOperationException(
                    "GetSchemaRow metodu bulunamadı.");
            }

            var skippedColumns = new HashSet<int>();

            for (int column = startColumn;
                 column <= endColumn;
                 column++)
            {
                // The schema row is fetched at one below the grid column, so grid columns 1 to 3
                // read schema rows 0 to 2, while ReadRows passes the grid column itself to its
                // cell calls.
                var schemaRow =
                    getSchemaRow.Invoke(
                        gridStorage,
                        new object[] { column - 1 })
                    as DataRow;

                // A column without a schema row, such as the row-number column, is skipped here
                // and in ReadRows, so Columns and the row cells still pair by index.
                if (schemaRow == null)
                {
                    skippedColumns.Add(column);
                    continue;
                }

                // A DBNull column name gives an empty Name, and a DataType entry that is not a
                // Type leaves DataType null, which the formatters handle as text.
                result.Columns.Add(
                    new CopyAsColumn
                    {
                        Name = schemaRow["ColumnName"]?.ToString(),
                        DataType =
                            schemaRow["DataType"] as Type
                    });
            }

            return skippedColumns;
        }

        private static void ReadRows(
            CopyAsSelection result,
            IGridStorage gridStorage,
            int startColumn,
            int endColumn,
            long startRow,
            long endRow,
            HashSet<int> skippedColumns)
        {
            var getCellData =
                gridStorage.GetType()
                    .GetMethod(
                        "GetCellData",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

            if (getCellData == null)
            {
                throw new InvalidOperationException(
                    "GetCellData metodu bulunamadı.");
            }

            // Rows run from Y to Bottom inclusive, and each grid row produces one list of cells.
            for (long row = startRow;
                 row <= endRow;
                 row++)
            {
                var cells =
                    new List<CopyAsCell>();

                for (int column = startColumn;
                     column <= endColumn;
                     column++)
                {
                    if (skippedColumns.Contains(column))
                        continue;

                    // The text form fills Value; IsNull comes only from the raw GetCellData value
                    // being null, not from the text.
                    var value =
                        gridStorage.GetCellDataAsString(
                            row,
                            column);

                    var rawValue =
                        getCellData.Invoke(
                            gridStorage,
                            new object[] { row, column });

                    cells.Add(
                        new CopyAsCell
                        {
                            Value = value,
                            IsNull = rawValue == null
                        });
                }

                result.Rows.Add(cells);
            }
        }
    }
}
