/*
 * Feeds short SQL fragments, each ending where the caret would be, to the static context parsers.
 * It checks the prefix, schema, object and used columns each parser extracts, or that it gives
 * null when the caret is in the wrong place. Several cases first cut the text down to the current
 * statement with SqlStatementScopeParser.
 */
using System.Linq;
using selreLor.Autocomplete;
using Xunit;

namespace selreLor.Tests.Autocomplete
{
    /// <summary>The context parsers that the completion controller runs on the text before the caret.</summary>
    public class CompletionContextTests
    {
        [Fact]
        public void AliasContextIsOfferedForABareWordButNotForAColumnAfterADot()
        {
            var alias = SqlAliasCompletionContextParser.Parse("SELECT c");
            Assert.Equal("c", alias.Prefix);

            // A word after a dot is a column of that alias, so the alias parser returns null for
            // it.
            Assert.Null(SqlAliasCompletionContextParser.Parse("SELECT c.C"));

            // Right after FROM the caret is on a table name, so no unqualified column context is
            // given; after WHERE in the same statement the word does get one.
            Assert.Null(SqlUnqualifiedColumnCompletionContextParser.Parse("SELECT * FROM Ord"));
            Assert.Equal("Cu", SqlUnqualifiedColumnCompletionContextParser.Parse("SELECT * FROM Orders WHERE Cu").Prefix);
        }

        [Fact]
        public void InsertColumnContextEndsWithItsColumnListAndAStatementEndsAtASemicolon()
        {
            // The schema is dropped from ObjectName and the brackets from [Total], so the columns
            // already listed are known by their bare names.
            var columns = SqlInsertColumnCompletionContextParser.Parse(
                SqlStatementScopeParser.GetCurrentStatementText("INSERT INTO dbo.Orders (Id, [Total], Cu"));
            Assert.Equal("Orders", columns.ObjectName);
            Assert.Equal(new[] { "Id", "Total" }, columns.UsedColumns);
            Assert.Equal("Cu", columns.Prefix);

            // Once the column list is closed and VALUES has begun, there is no column context.
            Assert.Null(SqlInsertColumnCompletionContextParser.Parse(
                SqlStatementScopeParser.GetCurrentStatementText("INSERT INTO dbo.Orders (Id) VALUES (")));

            // The semicolon ends the INSERT, so the current statement is only the EXEC, while the
            // procedure parser, given the whole text, still finds the prefix us.
            var afterInsert = "INSERT INTO dbo.T (a) VALUES (1);\nEXEC dbo.us";
            Assert.Null(SqlInsertColumnCompletionContextParser.Parse(SqlStatementScopeParser.GetCurrentStatementText(afterInsert)));
            Assert.Equal("us", SqlProcedureCompletionContextParser.Parse(afterInsert).Prefix);

            // Caret 8 lies in the first statement, which comes back without the semicolon or
            // anything after it.
            var text = "SELECT a FROM dbo.A a; SELECT b FROM dbo.B b";
            Assert.Equal("SELECT a FROM dbo.A a", SqlStatementScopeParser.GetCurrentStatementText(text, 8));
            // Even with no semicolon, the statement at the end of "sp_who\nUPD" is only UPD.
            Assert.Equal("UPD", SqlStatementScopeParser.GetCurrentStatementText("sp_who\nUPD"));
        }

        [Fact]
        public void TableReferencesTakeNoKeywordAsAlias()
        {
            var references = SqlTableReferenceParser.Parse(
                "SELECT * FROM dbo.Orders WITH (NOLOCK) JOIN dbo.Lines AS l ON l.OrderId = 1 " +
                "OUTER APPLY dbo.Fn() f JOIN dbo.Customers c ON 1 = 1 JOIN dbo.Notes AS");

            // In text order the four aliases belong to Orders, Lines, Customers and Notes: WITH
            // after Orders and the dangling AS after Notes give none, and the APPLY function gives
            // no entry at all.
            Assert.Equal(new[] { "", "l", "c", "" }, references.Select(x => x.Alias ?? "").ToArray());
        }

        [Fact]
        public void AnUnclosedBracketStillGivesAnObjectOrProcedureContext()
        {
            // The opening bracket is not part of the prefix, and a bracketed schema before the dot
            // is read without its brackets.
            var table = SqlCompletionContextParser.Parse("SELECT * FROM [Ord");
            Assert.Null(table.Schema);
            Assert.Equal("Ord", table.Prefix);

            var qualified = SqlCompletionContextParser.Parse("SELECT * FROM [dbo].[Ord");
            Assert.Equal("dbo", qualified.Schema);
            Assert.Equal("Ord", qualified.Prefix);

            var procedure = SqlProcedureCompletionContextParser.Parse("EXEC [dbo].[us");
            Assert.Equal("dbo", procedure.Schema);
            Assert.Equal("us", procedure.Prefix);
        }
    }
}
