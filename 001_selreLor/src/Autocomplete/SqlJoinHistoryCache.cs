/*
 * Builds, per server and database, a list of column-equality join relations mined from saved query
 * history and caches it until Clear. On a miss, LoadRelations reads the stored session snapshot
 * and keeps queries whose server and database match the connection. It parses each one with the
 * T-SQL parser, feeding one shared list, so a relation seen in several queries accumulates its
 * usage count.
 */
using System.Collections.Generic;
using System.IO;
using selreLor.Metadata;
using selreLor.Session;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace selreLor.Autocomplete
{
    internal static class SqlJoinHistoryCache
    {
        private static readonly object _lock = new object();

        private static readonly Dictionary<string, List<SqlJoinHistoryRelation>> _cache =
            new Dictionary<string, List<SqlJoinHistoryRelation>>(System.StringComparer.OrdinalIgnoreCase);

        public static List<SqlJoinHistoryRelation> GetRelations(SsmsConnectionInfo connectionInfo)
        {
            // A null connection gets a new empty list that is not cached.
            if (connectionInfo == null)
            {
                return new List<SqlJoinHistoryRelation>();
            }

            string cacheKey = connectionInfo.ServerName + "|" + connectionInfo.DatabaseName;

            lock (_lock)
            {
                if (_cache.TryGetValue(cacheKey, out List<SqlJoinHistoryRelation> cached))
                {
                    return cached;
                }
            }

            // Queries saved after the first load for a key are not seen until Clear runs.
            // Concurrent misses each load, and the last result stored wins.
            List<SqlJoinHistoryRelation> result = LoadRelations(connectionInfo);

            lock (_lock)
            {
                _cache[cacheKey] = result;
            }

            return result;
        }

        private static List<SqlJoinHistoryRelation> LoadRelations(SsmsConnectionInfo connectionInfo)
        {
            QuerySessionSnapshot snapshot = QuerySessionStorage.Load();

            if (snapshot?.Queries == null)
            {
                return new List<SqlJoinHistoryRelation>();
            }

            List<SqlJoinHistoryRelation> relations = new List<SqlJoinHistoryRelation>();

            foreach (QuerySessionItem query in snapshot.Queries)
            {
                if (string.IsNullOrWhiteSpace(query.SqlText))
                {
                    continue;
                }

                if (!string.Equals(query.ServerName, connectionInfo.ServerName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(query.DatabaseName, connectionInfo.DatabaseName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AddRelations(query.SqlText, relations);
            }

            return relations;
        }

        private static void AddRelations(string sqlText, List<SqlJoinHistoryRelation> relations)
        {
            if (string.IsNullOrWhiteSpace(sqlText))
            {
                return;
            }

            // The true argument enables quoted identifiers, so double-quoted names parse as
            // identifiers. Parse errors are ignored, and any fragment returned is still walked.
            TSql160Parser parser = new TSql160Parser(true);

            using (StringReader reader = new StringReader(sqlText))
            {
                TSqlFragment fragment = parser.Parse(reader, out IList<ParseError> errors);

                if (fragment == null)
                {
                    return;
                }

                // A new visitor per query starts with an empty alias map, so aliases resolve only
                // within that query.
                SqlJoinHistoryVisitor visitor = new SqlJoinHistoryVisitor(relations);
                fragment.Accept(visitor);
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }
    }
}
