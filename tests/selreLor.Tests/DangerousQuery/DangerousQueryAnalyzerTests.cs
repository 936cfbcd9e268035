/*
 * Checks which scripts the analyzer flags: a DELETE or UPDATE with no WHERE is dangerous and names
 * its statement type, a DELETE with WHERE is not, and text that does not parse is neither flagged
 * nor given a type.
 */
using selreLor.DangerousQuery;
using Xunit;

namespace selreLor.Tests.DangerousQuery
{
    public class DangerousQueryAnalyzerTests
    {
        [Fact]
        public void DeleteWithoutWhereIsFlaggedAndWithWhereIsNot()
        {
            var flagged = DangerousQueryAnalyzer.Analyze("DELETE FROM dbo.Orders");

            Assert.True(flagged.IsDangerous);
            Assert.Equal("DELETE", flagged.StatementType);

            Assert.False(DangerousQueryAnalyzer.Analyze("DELETE FROM dbo.Orders WHERE Id = 1").IsDangerous);
        }

        [Fact]
        public void UpdateWithoutWhereIsFlaggedAndUnparsableTextIsNot()
        {
            // The harmless SELECT first does not hide the UPDATE after it, so statements past the
            // first are looked at too.
            var update = DangerousQueryAnalyzer.Analyze("SELECT 1;\nUPDATE dbo.Orders SET Total = 0");

            Assert.True(update.IsDangerous);
            Assert.Equal("UPDATE", update.StatementType);

            var unparsable = DangerousQueryAnalyzer.Analyze("DELETE FROM WHERE");
            Assert.False(unparsable.IsDangerous);
            Assert.Null(unparsable.StatementType);
        }
    }
}
