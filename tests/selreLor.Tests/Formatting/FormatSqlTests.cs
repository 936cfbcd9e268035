/*
 * Checks the SQL formatter and the open-definition script: the formatter's private steps are
 * invoked by reflection, and the script is built by SqlDefinitionFormatter from object metadata.
 */
using System;
using System.Reflection;
using selreLor.Formatting;
using selreLor.Metadata;
using Xunit;

namespace selreLor.Tests.Formatting
{
    public class FormatSqlTests
    {
        /// <summary>FormatSqlCommand.Execute's formatting: FormatSql, then the selection's indent.</summary>
        private static string FormatSelection(string selection)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var formatted = (string)typeof(FormatSqlCommand).GetMethod("FormatSql", flags).Invoke(null, new object[] { selection });
            // The indent is the run of spaces and tabs the selection starts with, four spaces for
            // "    select a"; the flag passed with it is true only when that run is not empty.
            var indent = selection.Substring(0, selection.Length - selection.TrimStart(' ', '\t').Length);
            var result = (string)typeof(FormatSqlCommand).GetMethod("ApplySelectionBaseIndent", flags)
                .Invoke(null, new object[] { formatted, indent, indent.Length > 0 });
            // Line breaks are turned into \n so the expected strings can be written with \n alone.
            return result.Replace("\r\n", "\n");
        }

        [Fact]
        public void FormatSqlIndentsOnceKeepsBlankLinesJoinsOuterJoinsAndKeepsTrailingComments()
        {
            var result = FormatSelection(
                "    select a -- first column\n" +
                "    from dbo.Orders o left join dbo.Lines l on l.OrderId = o.Id\n" +
                "\n" +
                "    select 1");

            // Every line keeps the four-space indent; LEFT JOIN becomes LEFT OUTER JOIN on its own
            // line, five more spaces in so it lines up after "FROM "; each statement gets a
            // semicolon, and the blank line and the trailing comment stay.
            Assert.Equal(
                "    SELECT a -- first column\n" +
                "    FROM dbo.Orders AS o\n" +
                "         LEFT OUTER JOIN dbo.Lines AS l ON l.OrderId = o.Id;\n" +
                "\n" +
                "    SELECT 1;",
                result);

            Assert.Equal("SELECT '/*' AS a\nFROM t;", FormatSelection("select '/*' as a\nfrom t"));
        }

        [Fact]
        public void OpenDefinitionRewritesCreateAfterTheHeaderBlockAsAlter()
        {
            var script = SqlDefinitionFormatter.Format(new SqlObjectDefinition
            {
                ObjectType = "P",
                DatabaseName = "Shop",
                SchemaName = "dbo",
                ObjectName = "GetOrders",
                DatabaseUser = "jane",
                DatabaseDate = new DateTime(2026, 5, 4, 10, 30, 0),
                Parameters = { new SqlParameterInfo { Name = "@From", TypeName = "date" } },
                Definition =
                    "-- =============================================\n" +
                    "-- Author\t\t: JOHN\n" +
                    "-- Description\t: Lists orders\n" +
                    "-- =============================================\n" +
                    "CREATE PROCEDURE dbo.GetOrders AS SELECT 1"
            });

            // The script starts with USE for the database and turns the CREATE after the comment
            // header into ALTER; the Author line stays, an Update user line gets the database user
            // in capitals, and the EXEC example fills the date parameter with today's date as
            // yyyyMMdd.
            Assert.StartsWith("USE [Shop]", script);
            Assert.Contains("ALTER PROCEDURE dbo.GetOrders AS SELECT 1", script);
            Assert.DoesNotContain("CREATE PROCEDURE", script);
            Assert.Contains("-- Author\t\t: JOHN", script);
            Assert.Contains("-- Update user\t: JANE", script);
            Assert.Contains("-- Description\t: Lists orders", script);
            Assert.Contains("-- EXEC dbo.GetOrders @From = '" + DateTime.Today.ToString("yyyyMMdd") + "'", script);

            // A CREATE OR ALTER after a block comment also becomes ALTER, but a CREATE that
            // follows other SQL is left as it is.
            Assert.Equal("/* v2 */\nALTER VIEW dbo.V AS SELECT 1", SqlDefinitionFormatter.ConvertToAlter("/* v2 */\nCREATE OR ALTER VIEW dbo.V AS SELECT 1"));
            Assert.Equal("SELECT 1\nCREATE VIEW dbo.V", SqlDefinitionFormatter.ConvertToAlter("SELECT 1\nCREATE VIEW dbo.V"));
        }
    }
}
