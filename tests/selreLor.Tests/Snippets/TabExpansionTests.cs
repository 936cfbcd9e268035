/*
 * Checks what Tab expansion writes: a default snippet, an EXEC call with its parameters, an INSERT
 * with sample values, a function call, the tables of a SELECT at the caret, and aliases made from
 * table names. Private parts of InsertStatementExpander are reached by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using selreLor.Features;
using selreLor.Metadata;
using selreLor.Parsing;
using selreLor.Snippets;
using Xunit;

namespace selreLor.Tests.Snippets
{
    /// <summary>Tab expansion (snippets, EXEC, INSERT, functions, SELECT * tables) and Alias.</summary>
    public class TabExpansionTests
    {
        private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

        [Fact]
        public void DefaultSnippetShortcutExpandsWithItsCursorOffset()
        {
            Assert.True(SqlSnippetService.TryGetSnippet("INS", out var snippet));
            Assert.Equal("INSERT INTO ()\r\nVALUES ();", snippet.Text);
            // -14 is the length of what follows "INSERT INTO ": "()" plus "\r\n" plus "VALUES
            // ();", 2 + 2 + 10 characters, which puts the caret before the ().
            Assert.Equal(-14, snippet.CursorOffset);

            Assert.False(SqlSnippetService.TryGetSnippet("nosuch", out _));
        }

        [Fact]
        public void ExecTakesDeclaredDefaultsOutputsAndTypedPlaceholders()
        {
            var definition = "CREATE PROCEDURE dbo.GetOrders @CustomerId int, @Status varchar(10) = 'open', @Total money OUTPUT AS SELECT 1";
            var parameters = new List<SqlParameterInfo>
            {
                new SqlParameterInfo { Name = "@CustomerId", TypeName = "int" },
                new SqlParameterInfo { Name = "@Status", TypeName = "varchar", MaxLength = 10 },
                new SqlParameterInfo { Name = "@Total", TypeName = "money", IsOutput = true }
            };
            // Defaults are read from the CREATE text and keyed by parameter name; only @Status has
            // one, so the other two get null.
            var defaults = StoredProcedureParameterParser.GetDefaultValues(definition);
            parameters.ForEach(p => p.DefaultValue = defaults.TryGetValue(p.Name, out var value) ? value : null);

            var exec = StoredProcedureExecBuilder.Build(new SqlObjectDefinition { Parameters = parameters }, "dbo.GetOrders");

            // The output parameter is declared first, passed with OUTPUT and selected after the
            // call; an int with no default gets 0, and @Status keeps its declared 'open'.
            Assert.Equal(
                Lines(
                    "DECLARE @Total money;",
                    "",
                    "EXEC dbo.GetOrders",
                    "    @CustomerId = 0,",
                    "    @Status = 'open',",
                    "    @Total = @Total OUTPUT;",
                    "",
                    "SELECT @Total;"),
                exec);

            var literals = StoredProcedureExecBuilder.Build(
                new SqlObjectDefinition
                {
                    Parameters =
                    {
                        new SqlParameterInfo { Name = "@From", TypeName = "datetime" },
                        new SqlParameterInfo { Name = "@Key", TypeName = "uniqueidentifier" }
                    }
                },
                "dbo.Run");
            // With no default, a datetime gets today's date as a yyyyMMdd string and a
            // uniqueidentifier gets the zero GUID.
            Assert.Equal(
                Lines("EXEC dbo.Run", "    @From = '" + DateTime.Today.ToString("yyyyMMdd") + "',", "    @Key = '00000000-0000-0000-0000-000000000000';"),
                literals);
        }

        [Fact]
        public void InsertStatementListsColumnsWithSampleValuesAndTheCursorInTheFirst()
        {
            // InsertColumnInfo is private and has a non-public constructor, so the columns are
            // made by reflection and put in a List of that type, which is what Build takes.
            var columnType = typeof(InsertStatementExpander).GetNestedType("InsertColumnInfo", BindingFlags.NonPublic);
            var columns = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(columnType));
            foreach (var (name, type, nullable) in new[] { ("Name", "nvarchar", false), ("Note", "nvarchar", true), ("Total", "money", false) })
            {
                var column = Activator.CreateInstance(columnType, true);
                columnType.GetProperty("Name").SetValue(column, name);
                columnType.GetProperty("TypeName").SetValue(column, type);
                columnType.GetProperty("IsNullable").SetValue(column, nullable);
                columns.Add(column);
            }

            var insert = (string)typeof(InsertStatementExpander)
                .GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "dbo.Orders", columns });

            // A non-null text column gets '|', the caret mark, a nullable column gets NULL and
            // money gets 0; the last column and value have no comma.
            Assert.Equal(
                Lines("INSERT INTO dbo.Orders", "(", "    Name,", "    Note,", "    Total", ")", "VALUES", "(", "    '|',", "    NULL,", "    0", ")"),
                insert);
        }

        [Fact]
        public void FunctionCallPutsOneArgumentALineWithAlignedComments()
        {
            var call = FunctionCallBuilder.Build(
                new SqlObjectDefinition
                {
                    Parameters =
                    {
                        new SqlParameterInfo { Name = "@From", TypeName = "datetime" },
                        new SqlParameterInfo { Name = "@Code", TypeName = "nvarchar", MaxLength = 20, DefaultValue = "N'TR'" }
                    }
                },
                "dbo.GetRate");

            // The datetime gets GETDATE() and @Code its declared default; both comments start at
            // column 16, and the last argument has no comma. MaxLength 20 shows as NVARCHAR(10)
            // because SQL Server gives nvarchar lengths in bytes, two per character.
            Assert.Equal(Lines("dbo.GetRate(", "    GETDATE(),  -- @From DATETIME", "    N'TR'       -- @Code NVARCHAR(10)", ")"), call);
        }

        [Fact]
        public void SelectStarFindsTheTablesOfTheStatementAtTheCursor()
        {
            var sql = "SELECT * FROM dbo.Orders o JOIN Sales.dbo.Lines l ON l.OrderId = o.Id;\nSELECT * FROM dbo.Customers";

            // Caret 8, just after "SELECT *", is in the first statement, so Customers from the
            // second is not listed; a three-part name keeps its database, and Prefix holds the
            // alias.
            var tables = SelectContextParser.GetTablesAtPosition(sql, 8);

            Assert.Equal(new[] { "dbo.Orders o", "Sales.dbo.Lines l" }, tables.Select(t =>
                (t.DatabaseName == null ? "" : t.DatabaseName + ".") + t.SchemaName + "." + t.TableName + " " + t.Prefix));
        }

        [Fact]
        public void AliasIsBuiltFromCapitalsOrUnderscoreSegments()
        {
            // [OrderLine] gives its two capitals without the brackets, Order_LineItem its three
            // capitals O, L and I, CUSTOMER_ADDRESS the first letter of each underscore segment,
            // and orders, which has neither, its first three letters in capitals.
            Assert.Equal("OL", SqlAliasGenerator.Generate("[OrderLine]"));
            Assert.Equal("OLI", SqlAliasGenerator.Generate("Order_LineItem"));
            Assert.Equal("CA", SqlAliasGenerator.Generate("CUSTOMER_ADDRESS"));
            Assert.Equal("ORD", SqlAliasGenerator.Generate("orders"));
        }
    }
}
