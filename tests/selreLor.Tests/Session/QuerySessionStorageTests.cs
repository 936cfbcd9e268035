/*
 * Checks how query tabs are kept in the session file: Save merges a snapshot with what is stored,
 * CleanupOldHistory drops closed entries past a day limit, and SaveWithoutMerge writes a snapshot
 * as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using selreLor.Session;
using Xunit;

namespace selreLor.Tests.Session
{
    /// <summary>
    /// The session file lies under the temporary data folder that TestDataFolder sets up.
    /// </summary>
    public class QuerySessionStorageTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no session file;
        /// the check keeps the delete inside the test folder.
        /// </summary>
        public QuerySessionStorageTests()
        {
            Assert.StartsWith(TestDataFolder.Path, QuerySessionStorage.SessionFilePath);
            File.Delete(QuerySessionStorage.SessionFilePath);
        }

        private static QuerySessionSnapshot Snapshot(params QuerySessionItem[] queries)
        {
            return new QuerySessionSnapshot { Queries = queries.ToList() };
        }

        private static QuerySessionItem Tab(string name, string sql)
        {
            return new QuerySessionItem { DocumentName = name, SqlText = sql, IsOpen = true, LastUpdatedAt = DateTime.Now };
        }

        [Fact]
        public void SaveQuerySessionKeepsAClosedEntryWhenANewTabReusesItsName()
        {
            QuerySessionStorage.Save(Snapshot(Tab("SQLQuery1.sql", "SELECT 1")));
            // Saving a snapshot without the tab keeps its entry but marks it closed and sets
            // ClosedAt.
            QuerySessionStorage.Save(Snapshot());
            // A new open tab with the same document name gets its own entry and Id instead of
            // taking over the closed one.
            QuerySessionStorage.Save(Snapshot(Tab("SQLQuery1.sql", "SELECT 2")));

            var queries = QuerySessionStorage.Load().Queries;

            Assert.Equal(2, queries.Count);
            var closed = queries.Single(x => !x.IsOpen);
            var open = queries.Single(x => x.IsOpen);
            Assert.Equal("SELECT 1", closed.SqlText);
            Assert.NotNull(closed.ClosedAt);
            Assert.Equal("SELECT 2", open.SqlText);
            Assert.NotEqual(closed.Id, open.Id);
        }

        [Fact]
        public void QueryHistoryCleanupRemovesEntriesPastRetentionAndSavesWithoutMerge()
        {
            var old = Tab("Old.sql", "SELECT 'old'");
            old.IsOpen = false;
            old.ClosedAt = DateTime.Now.AddDays(-31);
            var recent = Tab("Recent.sql", "SELECT 'recent'");
            recent.IsOpen = false;
            recent.ClosedAt = DateTime.Now.AddDays(-29);
            QuerySessionStorage.SaveWithoutMerge(Snapshot(old, recent, Tab("Open.sql", "SELECT 'open'")));

            // With a 30-day limit the entry closed 31 days ago goes, while the one closed 29 days
            // ago and the open tab stay, in their order.
            QuerySessionStorage.CleanupOldHistory(30);

            var kept = QuerySessionStorage.Load();
            Assert.Equal(new[] { "Recent.sql", "Open.sql" }, kept.Queries.Select(x => x.DocumentName));

            kept.Queries.RemoveAll(x => x.DocumentName == "Recent.sql");
            // Unlike Save, which in the first test kept a tab missing from the snapshot,
            // SaveWithoutMerge drops Recent.sql from the file.
            QuerySessionStorage.SaveWithoutMerge(kept);
            Assert.Equal(new[] { "Open.sql" }, QuerySessionStorage.Load().Queries.Select(x => x.DocumentName));
        }
    }
}
