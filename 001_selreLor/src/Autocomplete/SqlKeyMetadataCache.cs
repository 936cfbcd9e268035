/*
 * Loads one table's primary-key and unique constraints from the SQL Server catalog views and keeps
 * them in a process-wide dictionary keyed by server, database, schema and table. On each call,
 * GetKeysAsync checks the dictionary under a lock first. On a miss it opens a connection through
 * SsmsSqlConnectionFactory and runs one query. It groups the rows into SqlKeyMetadata objects, one
 * per constraint, with columns in key order. The lock is released while the query runs and taken
 * again only to store the result; Clear empties the dictionary, and SqlMetadataCache.RefreshAsync
 * calls it.
 */
using selreLor.Metadata;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace selreLor.Autocomplete
{
    internal static class SqlKeyMetadataCache
    {
        /// <summary>
        /// Guards every read and write of _cache; the database work itself runs outside it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Keys compare ignoring case, so "SRV|Sales|dbo|Orders" and "srv|sales|DBO|orders" find
        /// the same entry.
        /// </summary>
        private static readonly Dictionary<string, List<SqlKeyMetadata>> _cache =
            new Dictionary<string, List<SqlKeyMetadata>>(
                StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlKeyMetadata>> GetKeysAsync(
            SsmsConnectionInfo connectionInfo,
            string schemaName,
            string objectName)
        {
            // Joins the four parts with "|". For example, server "SRV", database "Sales", schema
            // "dbo" and table "Orders" give "SRV|Sales|dbo|Orders".
            string cacheKey =
                connectionInfo.ServerName + "|" +
                connectionInfo.DatabaseName + "|" +
                schemaName + "|" +
                objectName;

            lock (_lock)
            {
                if (_cache.TryGetValue(
                    cacheKey,
                    out List<SqlKeyMetadata> cached))
                {
                    // The cached list instance itself is returned, so every caller for that table
                    // gets the same list object.
                    return cached;
                }
            }

            List<SqlKeyMetadata> result =
                new List<SqlKeyMetadata>();

            using (SqlConnection connection =
                SsmsSqlConnectionFactory.Create(
                    connectionInfo,
                    connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // Joins each PK or UQ constraint to its backing index through unique_index_id to
                // get that index's columns and type. Rows are ordered by constraint name, then
                // key_ordinal, so the loop below sees each constraint's rows together and in
                // column order.
                const string sql = @"
                    SELECT
                        kc.name AS ConstraintName,
                        kc.type AS ConstraintType,
                        c.name AS ColumnName,
                        ic.key_ordinal AS KeyOrdinal,
                        i.type AS IndexType
                    FROM sys.key_constraints kc
                        INNER JOIN sys.tables t ON t.object_id = kc.parent_object_id
                        INNER JOIN sys.schemas s ON s.schema_id = t.schema_id 
                        INNER JOIN sys.index_columns ic ON ic.object_id = t.object_id
                            AND ic.index_id = kc.unique_index_id
                        INNER JOIN sys.columns c ON c.object_id = ic.object_id
                            AND c.column_id = ic.column_id
                        INNER JOIN sys.indexes i ON i.object_id = kc.parent_object_id
                            AND i.index_id = kc.unique_index_id
                    WHERE s.name = @SchemaName
                      AND t.name = @ObjectName
                      AND kc.type IN ('PK', 'UQ')
                    ORDER BY 
                        kc.name,
                        ic.key_ordinal;
                ";

                using (SqlCommand command =
                    new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue(
                        "@SchemaName",
                        schemaName);

                    command.Parameters.AddWithValue(
                        "@ObjectName",
                        objectName);

                    using (SqlDataReader reader =
                        await command.ExecuteReaderAsync())
                    {
                        // current and currentName track the constraint being built. A new object
                        // starts whenever the name differs from the previous row's.
                        SqlKeyMetadata current = null;
                        string currentName = null;

                        while (await reader.ReadAsync())
                        {
                            string constraintName =
                                reader["ConstraintName"].ToString();

                            // Because the rows are sorted by constraint name, comparing with the
                            // previous row is enough to group them. For example, rows
                            // PK_Orders/OrderId, PK_Orders/LineNo and UQ_Orders/Code give two
                            // objects, with columns [OrderId, LineNo] and [Code].
                            if (!string.Equals(
                                currentName,
                                constraintName,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                currentName = constraintName;

                                string constraintType =
                                    reader["ConstraintType"].ToString();

                                // In sys.indexes, type 1 is a clustered index, so IsClustered is
                                // true only for that value. The PK and UQ flags come from
                                // sys.key_constraints.type.
                                current = new SqlKeyMetadata
                                {
                                    ConstraintName =
                                        constraintName,

                                    IsPrimaryKey =
                                        constraintType == "PK",

                                    IsUnique =
                                        constraintType == "UQ",

                                    IsClustered =
                                        Convert.ToInt32(
                                            reader["IndexType"]) == 1
                                };

                                result.Add(current);
                            }

                            // current is never null here, because the first row's name always
                            // differs from the initial null currentName and so creates an object
                            // first.
                            current.Columns.Add(
                                reader["ColumnName"].ToString());
                        }
                    }
                }
            }

            lock (_lock)
            {
                // A table with no PK or UQ constraints stores an empty list, so later calls return
                // it without querying. The indexer overwrites any entry another caller stored
                // while this query ran.
                _cache[cacheKey] = result;
            }

            return result;
        }

        /// <summary>
        /// Drops the cached key lists of every server and database; the next GetKeysAsync call for
        /// each table queries again.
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
