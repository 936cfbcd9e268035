/*
 * Loads a table's foreign keys from SQL Server catalog views and caches them per server, database,
 * schema and table. GetForeignKeysAsync checks the cache under a lock and runs the query outside
 * it. It groups the rows into one object per key and stores the list. Clear drops every entry, so
 * the next call reloads. Keys that reference the table are returned too, so callers must filter.
 */
using selreLor.Metadata;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace selreLor.Autocomplete
{
    internal static class SqlForeignKeyMetadataCache
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Keys compare without regard to case, so the same names spelled in different case share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, List<SqlForeignKeyMetadata>> _cache =
            new Dictionary<string, List<SqlForeignKeyMetadata>>(StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlForeignKeyMetadata>> GetForeignKeysAsync(
            SsmsConnectionInfo connectionInfo,
            string schemaName,
            string objectName)
        {
            // The four names are joined with '|' into one string, for example srv|db|dbo|Orders.
            string cacheKey =
                connectionInfo.ServerName + "|" +
                connectionInfo.DatabaseName + "|" +
                schemaName + "|" +
                objectName;

            lock (_lock)
            {
                // A hit returns the stored list itself, so every caller for a key shares one
                // instance. Empty lists are cached too, so a table without keys is not queried
                // again until Clear.
                if (_cache.TryGetValue(cacheKey, out List<SqlForeignKeyMetadata> cachedForeignKeys))
                {
                    return cachedForeignKeys;
                }
            }

            // The lock is not held during the query. Two callers missing the same key at once each
            // run the query, and the later store replaces the earlier one.
            List<SqlForeignKeyMetadata> result = new List<SqlForeignKeyMetadata>();

            // Any exception from opening or reading propagates out, and nothing is cached for the
            // key.
            using (SqlConnection connection = SsmsSqlConnectionFactory.Create(connectionInfo, connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // Matches keys where the table is either the parent or the referenced side.
                // Ordering by name, schema and then column id keeps each key's rows together and in
                // column order, which the grouping loop depends on.
                string sql = @"
                    SELECT
                        fk.name AS ForeignKeyName,
                        parentSchema.name AS SchemaName,
                        parentTable.name AS ObjectName,
                        parentColumn.name AS ColumnName,
                        referencedSchema.name AS ReferencedSchemaName,
                        referencedTable.name AS ReferencedObjectName,
                        referencedColumn.name AS ReferencedColumnName,
                        fkc.constraint_column_id AS ColumnOrdinal
                    FROM sys.foreign_keys fk
                        INNER JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
                        INNER JOIN sys.tables parentTable ON parentTable.object_id = fk.parent_object_id
                        INNER JOIN sys.schemas parentSchema ON parentSchema.schema_id = parentTable.schema_id
                        INNER JOIN sys.columns parentColumn ON parentColumn.object_id = fkc.parent_object_id
                            AND parentColumn.column_id = fkc.parent_column_id
                        INNER JOIN sys.tables referencedTable ON referencedTable.object_id = fk.referenced_object_id
                        INNER JOIN sys.schemas referencedSchema ON referencedSchema.schema_id = referencedTable.schema_id
                        INNER JOIN sys.columns referencedColumn ON referencedColumn.object_id = fkc.referenced_object_id
                            AND referencedColumn.column_id = fkc.referenced_column_id
                    WHERE 
                        (
                            parentSchema.name = @SchemaName
                            AND parentTable.name = @ObjectName
                        )
                        OR
                        (
                            referencedSchema.name = @SchemaName
                            AND referencedTable.name = @ObjectName
                        )
                    ORDER BY
                        fk.name,
                        parentSchema.name,
                        fkc.constraint_column_id;
                ";

                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@SchemaName", schemaName);
                    command.Parameters.AddWithValue("@ObjectName", objectName);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        // currentName starts null and so never equals the first row's key name,
                        // which means current is always set before Columns.Add runs.
                        SqlForeignKeyMetadata current = null;
                        string currentName = null;

                        while (await reader.ReadAsync())
                        {
                            string foreignKeyName =
                                reader["ForeignKeyName"].ToString();

                            // A key is named within its table's schema, so a new key starts
                            // whenever the schema and name change, which relies on the ORDER BY
                            // above.
                            string keyName =
                                reader["SchemaName"].ToString() + "." + foreignKeyName;

                            if (!string.Equals(
                                currentName,
                                keyName,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                currentName = keyName;

                                current = new SqlForeignKeyMetadata
                                {
                                    ForeignKeyName = foreignKeyName,
                                    SchemaName = reader["SchemaName"].ToString(),
                                    ObjectName = reader["ObjectName"].ToString(),
                                    ReferencedSchemaName = reader["ReferencedSchemaName"].ToString(),
                                    ReferencedObjectName = reader["ReferencedObjectName"].ToString()
                                };

                                result.Add(current);
                            }

                            // The two lists grow together, one pair per row, which keeps them
                            // aligned in constraint column order.
                            current.Columns.Add(reader["ColumnName"].ToString());
                            current.ReferencedColumns.Add(reader["ReferencedColumnName"].ToString());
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
        /// Empties the cache for every server and database, not just one table.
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
