using System;
using System.Data;
using Microsoft.SqlServer.Management.UI.Grid;
using selreLor.CopyAs;
using selreLor.CopyAs.Formatters;
using Xunit;

namespace selreLor.Tests.CopyAs
{
    /// <summary>Copy results as ...: the selection read from the results grid, then each format.</summary>
    public class CopyAsTests
    {
        /// <summary>
        /// The default table has an apostrophe in one name and a NULL in the other row; the block
        /// always spans rows 0 and 1, and data starts at grid column 1 because column 0 holds row
        /// numbers.
        /// </summary>
        private static CopyAsSelection Select(int firstColumn, int lastColumn, DataTable table = null)
        {
            if (table == null)
            {
                table = new DataTable();
                table.Columns.Add("Id", typeof(int));
                table.Columns.Add("Name", typeof(string));
                table.Rows.Add(1, "O'Brien");
                table.Rows.Add(2, DBNull.Value);
            }

            using (var grid = new GridControl { GridStorage = new DataTableGridStorage(table) })
            {
                grid.SelectedCells.Add(new BlockOfCells(firstColumn, 0, lastColumn, 1));
                return CopyAsSelectionReader.Read(grid);
            }
        }

        /// <summary>
        /// Expected text is joined with Environment.NewLine, the line break the formatters' output
        /// is compared against.
        /// </summary>
        private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

        [Fact]
        public void CopiesTheSelectedCellsInEachFormatWithSqlNullsKept()
        {
            var both = Select(1, 2);

            // VALUES doubles the apostrophe and writes NULL, CSV leaves the field empty, and JSON
            // writes null.
            Assert.Equal(Lines("VALUES", "    (1, 'O''Brien'),", "    (2, NULL)"), SqlValuesFormatter.Format(both));
            Assert.Equal(Lines("Id,Name", "1,O'Brien", "2,"), CsvFormatter.Format(both));
            // Adding the row-number column 0 to the selection leaves the CSV unchanged, so that
            // column is not copied.
            Assert.Equal(CsvFormatter.Format(both), CsvFormatter.Format(Select(0, 2)));
            Assert.Equal(
                Lines("[", "  {", "    \"Id\": 1,", "    \"Name\": \"O'Brien\"", "  },", "  {", "    \"Id\": 2,", "    \"Name\": null", "  }", "]"),
                JsonFormatter.Format(both));
            // IN and the C# list take a single column; the list's element type follows the column
            // type, int here.
            Assert.Equal(Lines("IN (", "    'O''Brien', NULL", ")"), SqlInFormatter.Format(Select(2, 2)));
            Assert.Equal(Lines("new List<int>", "{", "    1, 2", "};"), CSharpListFormatter.Format(Select(1, 1)));

            var prices = new DataTable();
            prices.Columns.Add("Price", typeof(decimal));
            prices.Rows.Add(1.5m);
            prices.Rows.Add(DBNull.Value);
            // A decimal column with a missing value gives decimal?, the m suffix and null.
            Assert.Equal(Lines("new List<decimal?>", "{", "    1.5m, null", "};"), CSharpListFormatter.Format(Select(1, 1, prices)));
        }

        [Fact]
        public void SqlInAndCSharpListRefuseASelectionOfTwoColumns()
        {
            Assert.Throws<InvalidOperationException>(() => SqlInFormatter.Format(Select(1, 2)));
            Assert.Throws<InvalidOperationException>(() => CSharpListFormatter.Format(Select(1, 2)));
        }
    }
}
