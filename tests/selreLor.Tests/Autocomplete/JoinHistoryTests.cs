/*
 * Writes two joined queries straight to the session file and checks that the join history offers
 * only the relation from the query of the server and database asked for.
 */
using System.Linq;
using selreLor.Autocomplete;
using selreLor.Metadata;
using selreLor.Session;
using Xunit;

namespace selreLor.Tests.Autocomplete
{
    public class JoinHistoryTests
    {
        [Fact]
        public void JoinSuggestionsComeFromSavedQueriesOfTheSameServerAndDatabase()
        {
            // Makes sure the session file lies in the test folder before it is overwritten.
            Assert.StartsWith(TestDataFolder.Path, QuerySessionStorage.SessionFilePath);
            QuerySessionStorage.SaveWithoutMerge(new QuerySessionSnapshot
            {
                Queries =
                {
                    new QuerySessionItem { ServerName = "srv", DatabaseName = "Shop", SqlText = "SELECT * FROM dbo.Orders o JOIN dbo.Lines l ON l.OrderId = o.Id" },
                    new QuerySessionItem { ServerName = "srv", DatabaseName = "Other", SqlText = "SELECT * FROM dbo.A a JOIN dbo.B b ON b.AId = a.Id" }
                }
            });
            // The cache is cleared so the relations are read again from the file just written.
            SqlJoinHistoryCache.Clear();

            // SRV and shop match srv and Shop regardless of case, and the join saved for Other is
            // left out, so Single finds one relation; the aliases l and o come back as their
            // schema-qualified tables, in the order the ON clause names them.
            var relation = SqlJoinHistoryCache.GetRelations(new SsmsConnectionInfo { ServerName = "SRV", DatabaseName = "shop" }).Single();

            Assert.Equal(
                "dbo.Lines.OrderId = dbo.Orders.Id",
                $"{relation.LeftSchemaName}.{relation.LeftObjectName}.{relation.LeftColumnName} = {relation.RightSchemaName}.{relation.RightObjectName}.{relation.RightColumnName}");
        }
    }
}
