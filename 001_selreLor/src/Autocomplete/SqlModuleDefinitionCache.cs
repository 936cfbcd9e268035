/*
 * Fetches the T-SQL source text of a module from sys.sql_modules by schema and name, and remembers
 * it per server, database, schema and object. GetDefinitionAsync checks the case-insensitive
 * dictionary and, on a miss, calls LoadDefinitionAsync. That method opens a connection through
 * SsmsSqlConnectionFactory and reads a single scalar. A missing definition comes back as null and
 * is cached like any other, so it is not looked up again until Clear.
 */
using selreLor.Metadata;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace selreLor.Autocomplete
{
    internal static class SqlModuleDefinitionCache
    {
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static async Task<string> GetDefinitionAsync(SsmsConnectionInfo connectionInfo, string schemaName,
            string objectName)
        {
            string cacheKey = connectionInfo.ServerName + "|" + connectionInfo.DatabaseName + "|" + schemaName + "|" + objectName;

            // TryGetValue also succeeds for a stored null, so an object already found to have no
            // definition returns null without a query.
            if (_cache.TryGetValue(cacheKey, out string cached))
                return cached;

            string definition = await LoadDefinitionAsync(connectionInfo, schemaName, objectName);
            _cache[cacheKey] = definition;

            return definition;
        }

        private static async Task<string> LoadDefinitionAsync(SsmsConnectionInfo connectionInfo, string schemaName, string objectName)
        {
            using (var connection = SsmsSqlConnectionFactory.Create(connectionInfo, connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                const string sql = @"
                    SELECT sm.definition
                    FROM sys.sql_modules sm
                        INNER JOIN sys.objects o ON o.object_id = sm.object_id
                        INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
                    WHERE s.name = @SchemaName
                      AND o.name = @ObjectName;
                ";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@SchemaName", schemaName);
                    command.Parameters.AddWithValue("@ObjectName", objectName);

                    object result = await command.ExecuteScalarAsync();

                    // ExecuteScalarAsync gives null when no row matches and DBNull when the
                    // definition column is NULL; both become null.
                    if (result == null || result == DBNull.Value)
                        return null;

                    return Convert.ToString(result);
                }
            }
        }

        public static void Clear()
        {
            _cache.Clear();
        }
    }
}
