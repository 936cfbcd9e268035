/*
 * Loads and caches one row per column of every user table in the connection's database, with its
 * type name and flags for primary-key and unique-index membership. GetColumnsAsync checks a
 * lock-guarded dictionary keyed by server and database, calls LoadColumnsAsync on a miss and
 * stores the result until Clear. The query runs outside the lock, so concurrent misses each load
 * and the last to finish is stored.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using selreLor.Metadata;

namespace selreLor.Autocomplete
{
    internal static class SqlJoinMetadataCache
    {
        private static readonly object _lock = new object();

        private static readonly Dictionary<string, List<SqlJoinColumnMetadata>> _cache =
            new Dictionary<string, List<SqlJoinColumnMetadata>>(System.StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlJoinColumnMetadata>> GetColumnsAsync(SsmsConnectionInfo connectionInfo)
        {
            // A null connection returns a new empty list without caching it.
            if (connectionInfo == null)
            {
                return new List<SqlJoinColumnMetadata>();
            }

            string cacheKey = connectionInfo.ServerName + "|" + connectionInfo.DatabaseName;

            lock (_lock)
            {
                if (_cache.TryGetValue(cacheKey, out List<SqlJoinColumnMetadata> cached))
                {
                    return cached;
                }
            }

            // Exceptions from connecting or reading propagate and leave the key uncached, so the
            // next call tries again.
            List<SqlJoinColumnMetadata> result = await LoadColumnsAsync(connectionInfo);

            lock (_lock)
            {
                _cache[cacheKey] = result;
            }

            return result;
        }

        private static async Task<List<SqlJoinColumnMetadata>> LoadColumnsAsync(SsmsConnectionInfo connectionInfo)
        {
            List<SqlJoinColumnMetadata> result = new List<SqlJoinColumnMetadata>();

            using (SqlConnection connection = SsmsSqlConnectionFactory.Create(
                       connectionInfo,
                       connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // The whole database is read in one query. TYPE_NAME of user_type_id gives alias
                // type names where a column uses one. The flags test each column alone. A column
                // that is one part of a composite key or unique index, or only an included column
                // of a unique index, is flagged too. Primary-key indexes are unique, so
                // IsPrimaryKey true implies IsUnique true. Tables with is_ms_shipped = 1 are
                // excluded.
                using (SqlCommand command = new SqlCommand(@"
                    SELECT
                        s.name AS SchemaName,
                        t.name AS ObjectName,
                        c.name AS ColumnName,
                        TYPE_NAME(c.user_type_id) AS DataType,

                        CASE
                            WHEN EXISTS
                            (
                                SELECT 1
                                FROM sys.indexes i
                                INNER JOIN sys.index_columns ic
                                    ON ic.object_id = i.object_id
                                    AND ic.index_id = i.index_id
                                WHERE i.object_id = t.object_id
                                  AND ic.column_id = c.column_id
                                  AND i.is_primary_key = 1
                            )
                            THEN 1
                            ELSE 0
                        END AS IsPrimaryKey,

                        CASE
                            WHEN EXISTS
                            (
                                SELECT 1
                                FROM sys.indexes i
                                INNER JOIN sys.index_columns ic
                                    ON ic.object_id = i.object_id
                                    AND ic.index_id = i.index_id
                                WHERE i.object_id = t.object_id
                                  AND ic.column_id = c.column_id
                                  AND i.is_unique = 1
                            )
                            THEN 1
                            ELSE 0
                        END AS IsUnique

                    FROM sys.tables t
                        INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
                        INNER JOIN sys.columns c ON c.object_id = t.object_id
                    WHERE t.is_ms_shipped = 0
                    ORDER BY
                        s.name,
                        t.name,
                        c.column_id;
                ", connection))
                {
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The CASE expressions yield the integers 0 or 1, which
                            // Convert.ToBoolean maps to false and true.
                            result.Add(new SqlJoinColumnMetadata
                            {
                                SchemaName = reader["SchemaName"].ToString(),
                                ObjectName = reader["ObjectName"].ToString(),
                                ColumnName = reader["ColumnName"].ToString(),
                                DataType = reader["DataType"].ToString(),
                                IsPrimaryKey = System.Convert.ToBoolean(reader["IsPrimaryKey"]),
                                IsUnique = System.Convert.ToBoolean(reader["IsUnique"])
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Empties the entries for every server and database together.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }
    }
}
