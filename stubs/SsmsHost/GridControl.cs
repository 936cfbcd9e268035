// Stand-in for the SSMS results grid (Microsoft.SqlServer.Management.UI.Grid), part of the SSMS host,
// which no registry serves. It holds its rows in memory so that the copy-as commands can read a
// selection from it; column 0 is the row-number column, as in the SSMS grid.
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace Microsoft.SqlServer.Management.UI.Grid
{
    /// <summary>A rectangle of cells; all bounds are inclusive.</summary>
    public sealed class BlockOfCells
    {
        public BlockOfCells(int x, long y, int right, long bottom)
        {
            X = x;
            Y = y;
            Right = right;
            Bottom = bottom;
        }

        public int X { get; }

        public long Y { get; }

        public int Right { get; }

        public long Bottom { get; }
    }

    public interface IGridStorage
    {
        string GetCellDataAsString(long row, int column);
    }

    /// <summary>Grid storage over a DataTable. Grid column N shows table column N - 1.</summary>
    public sealed class DataTableGridStorage : IGridStorage
    {
        private readonly DataTable _table;

        public DataTableGridStorage(DataTable table)
        {
            _table = table ?? throw new ArgumentNullException(nameof(table));
        }

        public string GetCellDataAsString(long row, int column)
        {
            if (column == 0)
                return (row + 1).ToString();

            return GetCellData(row, column)?.ToString() ?? "NULL";
        }

        /// <summary>The raw value of a cell; null for a SQL NULL.</summary>
        public object GetCellData(long row, int column)
        {
            if (column == 0)
                return row + 1;

            var value = _table.Rows[(int)row][column - 1];
            return value == DBNull.Value ? null : value;
        }

        /// <summary>The schema row (ColumnName, DataType, ...) of the table column at that index.</summary>
        public DataRow GetSchemaRow(int column)
        {
            using (var reader = _table.CreateDataReader())
            {
                var schema = reader.GetSchemaTable();
                return column >= 0 && column < schema.Rows.Count ? schema.Rows[column] : null;
            }
        }
    }

    public class GridControl : Control
    {
        public IGridStorage GridStorage { get; set; }

        public List<BlockOfCells> SelectedCells { get; } = new List<BlockOfCells>();
    }
}
