/*
 * Calls private helpers of the object search and find-usages services by reflection.
 */
using System.Reflection;
using selreLor.Search.DatabaseObjectSearch;
using selreLor.Search.FindUsages;
using Xunit;

namespace selreLor.Tests.Search
{
    public class SearchTests
    {
        [Fact]
        public void DatabaseObjectSearchShowsTheTextAroundTheHitOnOneLine()
        {
            var definition = new string('a', 100) + "\r\nSELECT Total\nFROM dbo.Orders" + new string('b', 200);
            var getMatchText = typeof(DatabaseObjectSearchService).GetMethod("GetMatchText", BindingFlags.NonPublic | BindingFlags.Static);

            // The position is one-based, IndexOf plus one; 60 characters are kept on each side of
            // Total, 51 a's plus the nine before it and " FROM dbo.Orders" plus 44 b's after it,
            // with \r\n turned into two spaces and \n into one.
            var text = (string)getMatchText.Invoke(null, new object[] { definition, "Total", definition.IndexOf("Total") + 1 });

            Assert.Equal(new string('a', 51) + "  SELECT Total FROM dbo.Orders" + new string('b', 44), text);
            // Position 0 stands for no hit and gives empty text.
            Assert.Equal("", getMatchText.Invoke(null, new object[] { definition, "Total", 0 }));
        }

        [Fact]
        public void FindUsagesAcceptsPlainAndBracketedReferencesButNotALongerName()
        {
            var references = typeof(FindUsagesService).GetMethod("ContainsObjectReference", BindingFlags.NonPublic | BindingFlags.Static);
            bool References(string definition) => (bool)references.Invoke(null, new object[] { definition, "dbo", "Orders" });

            // Case, brackets and spaces around the dot do not matter, but the schema and the name
            // must each stand as a whole word.
            Assert.True(References("SELECT * FROM dbo.Orders o"));
            Assert.True(References("SELECT * FROM [dbo] . [orders]"));
            Assert.False(References("SELECT * FROM dbo.OrdersArchive"));
            Assert.False(References("SELECT * FROM xdbo.Orders"));
        }
    }
}
