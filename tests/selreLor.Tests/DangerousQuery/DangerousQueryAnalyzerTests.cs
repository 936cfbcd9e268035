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
    }
}
