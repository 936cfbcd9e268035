/*
 * Looks up column metadata for a user table or view and keeps it in a process-wide dictionary
 * keyed by server, database, schema and object name. GetColumnsAsync checks the dictionary under a
 * lock, and on a miss it queries the catalog views through LoadColumnsAsync. It then stores the
 * result, even an empty one, until Clear empties the whole cache. A null connection, or blank
 * server, database, schema or object name, gives a new empty list that is not cached.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using selreLor.Metadata;

namespace selreLor.Autocomplete
{
    internal static class SqlColumnMetadataCache
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// OrdinalIgnoreCase makes keys that differ only in case share one entry, even where the
        /// server's collation would treat the names as different.
        /// </summary>
        private static readonly Dictionary<string, List<SqlColumnMetadata>> _cache =
            new Dictionary<string, List<SqlColumnMetadata>>(
                StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlColumnMetadata>> GetColumnsAsync(
            SsmsConnectionInfo connectionInfo,
            string schemaName,
            string objectName)
        {
            if (connectionInfo == null)
                return new List<SqlColumnMetadata>();

            if (string.IsNullOrWhiteSpace(connectionInfo.ServerName) ||
                string.IsNullOrWhiteSpace(connectionInfo.DatabaseName) ||
                string.IsNullOrWhiteSpace(schemaName) ||
                string.IsNullOrWhiteSpace(objectName))
                return new List<SqlColumnMetadata>();

            string cacheKey = GetCacheKey(
                connectionInfo.ServerName,
                connectionInfo.DatabaseName,
                schemaName,
                objectName);

            // The lock is released before the await, since C# does not allow await inside a lock;
            // two callers that miss on the same key can therefore both query, and the later store
            // wins.
            lock (_lock)
            {
                List<SqlColumnMetadata> cachedColumns;

                // A hit returns the stored list itself, so a caller that changes it changes what
                // later callers receive.
                if (_cache.TryGetValue(cacheKey, out cachedColumns))
                    return cachedColumns;
            }

            // If opening the connection or running the query throws, the exception reaches the
            // caller and nothing is stored for the key.
            List<SqlColumnMetadata> columns =
                await LoadColumnsAsync(
                    connectionInfo,
                    schemaName,
                    objectName);

            lock (_lock)
            {
                _cache[cacheKey] = columns;
            }

            return columns;
        }

        /// <summary>
        /// Opens a new connection to the connection's database, reads one row per column ordered by
        /// column_id, and maps each row to a SqlColumnMetadata.
        /// </summary>
        private static async Task<List<SqlColumnMetadata>> LoadColumnsAsync(
            SsmsConnectionInfo connectionInfo,
            string schemaName,
            string objectName)
        {
                       List<SqlColumnMetadata> columns = new List<SqlColumnMetadata>();

            // The using blocks close the connection, command and reader even when reading throws.
            using (SqlConnection connection =
                SsmsSqlConnectionFactory.Create(
                    connectionInfo,
                    connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // Object types 'U' and 'V' limit the match to user tables and views; the LEFT
                // JOINs leave the computed, default and identity fields NULL for columns that lack
                // them.
                using (SqlCommand command =
                    new SqlCommand(
                        @"
                    SELECT
                        s.name AS SchemaName,
                        o.name AS ObjectName,
                        c.name AS ColumnName,
                        t.name AS DataType,
                        c.max_length AS MaxLength,
                        c.precision AS Precision,
                        c.scale AS Scale,
                        c.is_nullable AS IsNullable,
                        c.is_identity AS IsIdentity,
                        c.column_id AS ColumnId,
                        c.is_computed AS IsComputed,
                        cc.definition AS ComputedDefinition,
                        dc.definition AS DefaultDefinition,
                        dc.name AS DefaultConstraintName,
                        cc.is_persisted AS IsPersisted,
                        ic.seed_value AS IdentitySeed,
                        ic.increment_value AS IdentityIncrement
                    FROM sys.columns c
                        INNER JOIN sys.objects o ON o.object_id = c.object_id
                        INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
                        INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
                        LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id
                            AND cc.column_id = c.column_id
                        LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id
                            AND dc.parent_column_id = c.column_id
                        LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id
                            AND ic.column_id = c.column_id
                    WHERE s.name = @SchemaName
                      AND o.name = @ObjectName
                      AND o.type IN ('U', 'V')
                    ORDER BY c.column_id;
                ",
                        connection))
                {
                    // The names go in as parameters rather than into the SQL text; whether
                    // "orders" finds "Orders" depends on the database collation.
                    command.Parameters.AddWithValue("@SchemaName", schemaName);
                    command.Parameters.AddWithValue("@ObjectName", objectName);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // NULLs from the LEFT JOINs become null strings, false for IsPersisted
                            // and 0 for seed and increment; seed_value and increment_value are
                            // sql_variant, so Convert.ToDecimal reads them whatever their numeric
                            // type.
                            columns.Add(new SqlColumnMetadata
                            {
                                SchemaName = reader["SchemaName"].ToString(),
                                ObjectName = reader["ObjectName"].ToString(),
                                ColumnName = reader["ColumnName"].ToString(),
                                DataType = reader["DataType"].ToString(),
                                MaxLength = Convert.ToInt32(reader["MaxLength"]),
                                Precision = Convert.ToByte(reader["Precision"]),
                                Scale = Convert.ToByte(reader["Scale"]),
                                IsNullable = Convert.ToBoolean(reader["IsNullable"]),
                                IsIdentity = Convert.ToBoolean(reader["IsIdentity"]),
                                IsComputed = Convert.ToBoolean(reader["IsComputed"]),
                                ComputedDefinition = reader["ComputedDefinition"] == DBNull.Value
                                ? null
                                : reader["ComputedDefinition"].ToString(),
                                DefaultDefinition = reader["DefaultDefinition"] == DBNull.Value
                                ? null
                                : reader["DefaultDefinition"].ToString(),
                                IsPersisted = reader["IsPersisted"] != DBNull.Value &&
                                                Convert.ToBoolean(reader["IsPersisted"]),
                                DefaultConstraintName = reader["DefaultConstraintName"] == DBNull.Value
                                                        ? null
                                : reader["DefaultConstraintName"].ToString(),
                                IdentitySeed = reader["IdentitySeed"] == DBNull.Value
                                                ? 0
                                                : Convert.ToDecimal(reader["IdentitySeed"]),
                                IdentityIncrement = reader["IdentityIncrement"] == DBNull.Value
                                                    ? 0
                                                    : Convert.ToDecimal(reader["IdentityIncrement"]),
                                ColumnId = Convert.ToInt32(reader["ColumnId"])
                            });
                        }
                    }
                }
            }

            return columns;
        }

        /// <summary>
        /// Drops every entry, so the next GetColumnsAsync call for any object queries the server
        /// again.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }

        /// <summary>
        /// Joins the four parts with "|", e.g. "srv|Sales|dbo|Orders".
        /// </summary>
        private static string GetCacheKey(
            string serverName,
            string databaseName,
            string schemaName,
            string objectName)
        {
            return serverName + "|" +
                   databaseName + "|" +
                   schemaName + "|" +
                   objectName;
        }
    }
}
