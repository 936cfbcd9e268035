/*
 * Loads and caches a table's clustered and nonclustered indexes, other than those behind primary
 * keys and unique constraints, as one object per index holding its ordered columns.
 * GetIndexesAsync checks a lock-guarded dictionary first. On a miss it runs one catalog query,
 * folds the flat rows into index objects and stores the list. Clear empties the dictionary so the
 * next call queries again. The lock covers only dictionary access, never the query.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using selreLor.Metadata;

namespace selreLor.Autocomplete
{
    internal static class SqlIndexMetadataCache
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Keyed by server, database, schema and object joined with "|", compared
        /// case-insensitively. Entries stay until Clear, including empty lists for tables with no
        /// qualifying index.
        /// </summary>
        private static readonly Dictionary<string, List<SqlIndexMetadata>> _cache =
            new Dictionary<string, List<SqlIndexMetadata>>(System.StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlIndexMetadata>> GetIndexesAsync(
            SsmsConnectionInfo connectionInfo,
            string schemaName,
            string objectName)
        {
            string cacheKey =
                connectionInfo.ServerName + "|" +
                connectionInfo.DatabaseName + "|" +
                schemaName + "|" +
                objectName;

            // The lock is released before querying, so concurrent misses for one key each query
            // the server and the last to finish is stored. Callers get the cached list instance
            // itself, shared with every later caller.
            lock (_lock)
            {
                if (_cache.TryGetValue(cacheKey, out List<SqlIndexMetadata> cached))
                {
                    return cached;
                }
            }

            List<SqlIndexMetadata> result = new List<SqlIndexMetadata>();

            // An exception while opening or reading leaves the method before the store below, so
            // nothing is cached and the next call queries again.
            using (SqlConnection connection =
                SsmsSqlConnectionFactory.Create(connectionInfo, connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // In sys.indexes, type 1 is clustered and type 2 is nonclustered, so heaps and
                // other index kinds are excluded. Rows arrive sorted by index and then by column
                // position, which the grouping loop relies on. Included columns have key_ordinal
                // 0.
                using (SqlCommand command = new SqlCommand(@"
                    SELECT
                        i.name AS IndexName,
                        i.is_unique AS IsUnique,
                        i.type AS IndexType,
                        i.has_filter AS HasFilter,
                        i.filter_definition AS FilterDefinition,
                        c.name AS ColumnName,
                        ic.is_descending_key AS IsDescending,
                        ic.is_included_column AS IsIncluded,
                        ic.key_ordinal AS KeyOrdinal,
                        ic.index_column_id AS IndexColumnId
                    FROM sys.indexes i
                        INNER JOIN sys.tables t ON t.object_id = i.object_id
                        INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
                        INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id
                            AND ic.index_id = i.index_id
                        INNER JOIN sys.columns c ON c.object_id = ic.object_id
                            AND c.column_id = ic.column_id
                    WHERE s.name = @SchemaName
                      AND t.name = @ObjectName
                      AND i.type IN (1, 2)
                      AND i.is_primary_key = 0
                      AND i.is_unique_constraint = 0
                    ORDER BY
                        i.index_id,
                        ic.index_column_id;
                ", connection))
                {
                    command.Parameters.AddWithValue("@SchemaName", schemaName);
                    command.Parameters.AddWithValue("@ObjectName", objectName);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        SqlIndexMetadata current = null;
                        string currentName = null;

                        while (await reader.ReadAsync())
                        {
                            string indexName = reader["IndexName"].ToString();

                            // A new index object starts whenever the name differs from the
                            // previous row's, which groups correctly only because the ORDER BY
                            // keeps each index's rows adjacent. For example, rows IX_A/Col1,
                            // IX_A/Col2, IX_B/Col1 give two objects, with two columns and one
                            // column.
                            if (!string.Equals(currentName, indexName, System.StringComparison.OrdinalIgnoreCase))
                            {
                                currentName = indexName;

                                // Index-level values come only from the first row of each index.
                                // FilterDefinition is NULL for unfiltered indexes and is kept as
                                // null.
                                current = new SqlIndexMetadata
                                {
                                    IndexName = indexName,
                                    IsUnique = System.Convert.ToBoolean(reader["IsUnique"]),
                                    IsClustered = System.Convert.ToInt32(reader["IndexType"]) == 1,
                                    IsFiltered = System.Convert.ToBoolean(reader["HasFilter"]),
                                    FilterDefinition =
                                        reader["FilterDefinition"] == System.DBNull.Value
                                            ? null
                                            : reader["FilterDefinition"].ToString()
                                };

                                result.Add(current);
                            }

                            // Every row, the first of each index included, adds one column, so
                            // columns keep index_column_id order.
                            current.Columns.Add(new SqlIndexColumnMetadata
                            {
                                ColumnName = reader["ColumnName"].ToString(),
                                IsDescending = System.Convert.ToBoolean(reader["IsDescending"]),
                                IsIncluded = System.Convert.ToBoolean(reader["IsIncluded"]),
                                KeyOrdinal = System.Convert.ToInt32(reader["KeyOrdinal"]),
                                IndexColumnId = System.Convert.ToInt32(reader["IndexColumnId"])
                            });
                        }
                    }
                }
            }

            lock (_lock)
            {
                _cache[cacheKey] = result;
            }

            return result;
        }

        /// <summary>
        /// There is no per-key removal, so every cached table is dropped together.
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
