/*
 * Checks what completion produces around a choice: the definition text built from column, key,
 * foreign-key and index metadata, the aliases of the statement at the caret, and the span a commit
 * replaces, which comes from the private IncludeTypedBrackets reached by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using selreLor.Autocomplete;
using Xunit;

namespace selreLor.Tests.Autocomplete
{
    public class CompletionResultTests
    {
        [Fact]
        public void TableDefinitionHoldsOnlyTheTablesOwnForeignKeys()
        {
            var definition = SqlDefinitionBuilder.BuildTableDefinition(
                "dbo",
                "Orders",
                new List<SqlColumnMetadata>
                {
                    new SqlColumnMetadata { ColumnName = "Id", DataType = "int", ColumnId = 1 },
                    new SqlColumnMetadata { ColumnName = "CustomerId", DataType = "int", ColumnId = 2 }
                },
                new List<SqlKeyMetadata>
                {
                    new SqlKeyMetadata { ConstraintName = "PK_Orders", IsPrimaryKey = true, IsClustered = true, Columns = { "Id" } }
                },
                new List<SqlForeignKeyMetadata>
                {
                    new SqlForeignKeyMetadata
                    {
                        // FK_Lines_Orders belongs to Lines and only references Orders, so it must
                        // stay out of the Orders definition even though it is in the list passed
                        // in.
                        ForeignKeyName = "FK_Orders_Customers", SchemaName = "dbo", ObjectName = "Orders",
                        ReferencedSchemaName = "dbo", ReferencedObjectName = "Customers",
                        Columns = { "CustomerId" }, ReferencedColumns = { "Id" }
                    },
                    new SqlForeignKeyMetadata
                    {
                        ForeignKeyName = "FK_Lines_Orders", SchemaName = "dbo", ObjectName = "Lines",
                        ReferencedSchemaName = "dbo", ReferencedObjectName = "Orders",
                        Columns = { "OrderId" }, ReferencedColumns = { "Id" }
                    }
                },
                new List<SqlIndexMetadata>());

            Assert.Contains("CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customers] ([Id])", definition);
            Assert.DoesNotContain("FK_Lines_Orders", definition);
        }

        [Fact]
        public void AliasesComeFromTheStatementAtTheCaret()
        {
            var text = "SELECT o\nFROM dbo.Orders o\n\nSELECT * FROM dbo.Customers c";

            // Index 8 is the newline just after "SELECT o"; the statement there runs on into the
            // FROM on the next line but stops before the second SELECT, so only o is found and c
            // is not.
            var references = SqlTableReferenceParser.Parse(SqlStatementScopeParser.GetCurrentStatementText(text, 8));

            Assert.Equal(new[] { "o" }, references.Select(x => x.Alias).ToArray());
        }

        private static (int, int) Replaced(string textBeforeCaret, string prefix)
        {
            // Start and length mark the typed prefix at the end of the text; IncludeTypedBrackets
            // takes them by reference and reflection copies the new values back into args, which
            // is why they are read from args[1] and args[2].
            var args = new object[] { textBeforeCaret, textBeforeCaret.Length - prefix.Length, prefix.Length };
            typeof(SqlCompletionController)
                .GetMethod("IncludeTypedBrackets", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, args);
            return ((int)args[1], (int)args[2]);
        }

        [Fact]
        public void ACommitReplacesTheWholeBracketedName()
        {
            // The span widens over the typed brackets: for o.[Ord it becomes index 2, length 4,
            // the text [Ord; for [dbo].[Ge, index 6, length 3, the text [Ge.
            Assert.Equal((2, 4), Replaced("o.[Ord", SqlColumnCompletionContextParser.Parse("o.[Ord").Prefix));
            Assert.Equal((6, 3), Replaced("[dbo].[Ge", SqlFunctionCompletionContextParser.Parse("[dbo].[Ge").Prefix));
            // With the name closed, index 5 and length 8 cover [Orders] with both brackets; with
            // no brackets, FROM o.Ord keeps start 7 and length 3.
            Assert.Equal((5, 8), Replaced("FROM [Orders]", SqlCompletionContextParser.Parse("FROM [Orders]").Prefix));
            Assert.Equal((7, 3), Replaced("FROM o.Ord", "Ord"));
        }
    }
}
