/*
 * Builds and caches, per server and database, a flat list of completion items for user tables,
 * views, stored procedures and functions. The list also holds one added item for each schema that
 * owns them. GetObjectsAsync returns the cached list or fills it through LoadObjectsAsync.
 * SearchAsync, SearchProceduresAsync and SearchFunctionsAsync all start from that list and apply
 * prefix and schema filters on text passed through NormalizeSearchText. RefreshAsync drops this
 * database's entry, clears the other metadata caches and reloads. _lock is held only around
 * dictionary lookups and stores, never across a query.
 */
using selreLor.Metadata;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace selreLor.Autocomplete
{
    internal static class SqlMetadataCache
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Keyed by the "server|database" string from GetCacheKey, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, List<SqlCompletionItem>> _cache =
            new Dictionary<string, List<SqlCompletionItem>>(StringComparer.OrdinalIgnoreCase);

        public static async Task<List<SqlCompletionItem>> GetObjectsAsync(SsmsConnectionInfo connectionInfo)
        {
            // A null connection, or one without a server or database name, yields a new empty list
            // without touching the cache or the database.
            if (connectionInfo == null)
            {
                return new List<SqlCompletionItem>();
            }

            if (string.IsNullOrWhiteSpace(connectionInfo.ServerName) ||
                string.IsNullOrWhiteSpace(connectionInfo.DatabaseName))
            {
                return new List<SqlCompletionItem>();
            }

            string cacheKey = GetCacheKey(connectionInfo.ServerName, connectionInfo.DatabaseName);

            lock (_lock)
            {
                // A hit returns the shared cached list, which the search methods only read through
                // LINQ.
                if (_cache.TryGetValue(cacheKey, out List<SqlCompletionItem> cached))
                {
                    return cached;
                }
            }

            // Loaded outside the lock, so callers that miss at the same time for the same database
            // each load, and the last store wins.
            List<SqlCompletionItem> items = await LoadObjectsAsync(connectionInfo);

            lock (_lock)
            {
                _cache[cacheKey] = items;
            }
            return items;
        }

        public static async Task<List<SqlCompletionItem>> SearchAsync(
            SsmsConnectionInfo connectionInfo,
            SqlCompletionContext context)
        {
            if (connectionInfo == null || context == null)
            {
                return new List<SqlCompletionItem>();
            }

            IEnumerable<SqlCompletionItem> source =
                await GetObjectsAsync(connectionInfo);

            // Mevcut davranış:
            // temel aramada yalnızca tablo/view ve schema dönderilir.
            source = source.Where(x => !x.IsProcedure && !x.IsFunction);

            // A null prefix becomes empty and normalises to "". StartsWith("") is true, so an
            // empty prefix keeps every item of the chosen kind.
            string prefix = context.Prefix ?? string.Empty;
            string normalizedPrefix = NormalizeSearchText(prefix);

            // Şema mantığı:
            // 1) [dbo].   => dbo.* kayıtları
            // 2) [cus     => şema + tablo/view başlangıcı
            if (!string.IsNullOrWhiteSpace(context.Schema))
            {
                // With a schema typed, schema items are dropped; objects must be in that schema,
                // compared after normalisation, and start with the prefix. For example, schema
                // "dbo" with prefix "ord" keeps dbo.Orders and dbo.OrderLines.
                source = source.Where(x =>
                    !x.IsSchema &&
                    NormalizeSearchText(x.SchemaName) ==
                        NormalizeSearchText(context.Schema) &&
                    NormalizeSearchText(x.ObjectName).StartsWith(
                        normalizedPrefix));
            }
            else
            {
                // Without a schema, schema items match on their schema name and objects on their
                // object name. So typing "sa" offers both a schema "Sales" and a table
                // "SalesOrder" from any schema.
                source = source.Where(x =>
                    x.IsSchema
                        ? NormalizeSearchText(x.SchemaName)
                            .StartsWith(normalizedPrefix)
                        : NormalizeSearchText(x.ObjectName)
                            .StartsWith(normalizedPrefix));
            }

            // Rank 0 is an exact match of the prefix, rank 1 is any other schema, and rank 2 is
            // any other object. Ties are ordered by the displayed name, ignoring case. For
            // example, prefix "dbo" lists schema dbo first, then other matching schemas, then
            // objects.
            return source
                .OrderBy(x =>
                {
                    string value = x.IsSchema
                        ? x.SchemaName
                        : x.ObjectName;

                    if (NormalizeSearchText(value) ==
                        normalizedPrefix)
                    {
                        return 0;
                    }

                    if (x.IsSchema)
                    {
                        return 1;
                    }

                    return 2;
                })
                .ThenBy(
                    x => x.IsSchema
                        ? x.SchemaName
                        : x.ObjectName,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static async Task<List<SqlCompletionItem>>
    SearchProceduresAsync(
        SsmsConnectionInfo connectionInfo,
        SqlProcedureCompletionContext context)
        {
            if (connectionInfo == null || context == null)
            {
                return new List<SqlCompletionItem>();
            }

            // Only procedures and schema items enter the procedure search, so tables, views and
            // functions never appear in its results.
            IEnumerable<SqlCompletionItem> source =
                (await GetObjectsAsync(connectionInfo))
                .Where(x =>
                    x.IsProcedure ||
                    x.IsSchema);

            string prefix = context.Prefix ?? string.Empty;
            string normalizedPrefix = NormalizeSearchText(prefix);

            if (!string.IsNullOrWhiteSpace(context.Schema))
            {
                // With a schema part, only procedures in that schema whose name starts with the
                // prefix remain; the IsProcedure test also drops schema items.
                source = source.Where(x =>
                    x.IsProcedure &&
                    NormalizeSearchText(x.SchemaName) ==
                        NormalizeSearchText(context.Schema) &&
                    NormalizeSearchText(x.ObjectName).StartsWith(
                        normalizedPrefix));
            }
            else
            {
                // Without a schema, schemas are matched by schema name and procedures by procedure
                // name, as in SearchAsync.
                source = source.Where(x =>
                    x.IsSchema
                        ? NormalizeSearchText(x.SchemaName)
                            .StartsWith(normalizedPrefix)
                        : NormalizeSearchText(x.ObjectName)
                            .StartsWith(normalizedPrefix));
            }

            // Same ranking as SearchAsync: exact match first, then schemas, then procedures, each
            // group ordered by name ignoring case.
            return source
                .OrderBy(x =>
                {
                    string value = x.IsSchema
                        ? x.SchemaName
                        : x.ObjectName;

                    if (NormalizeSearchText(value) ==
                        normalizedPrefix)
                    {
                        return 0;
                    }

                    if (x.IsSchema)
                    {
                        return 1;
                    }

                    return 2;
                })
                .ThenBy(
                    x => x.IsSchema
                        ? x.SchemaName
                        : x.ObjectName,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static async Task<List<SqlCompletionItem>>
            SearchFunctionsAsync(
                SsmsConnectionInfo connectionInfo,
                SqlFunctionCompletionContext context)
        {
            List<SqlCompletionItem> items =
                await GetObjectsAsync(connectionInfo);

            // -------------------------------------------------
            // SCHEMA MODE
            // -------------------------------------------------
            if (context.IsSchemaSearch)
            {
                // In schema mode, the typed schema text is treated as a prefix. The result is one
                // new Schema item per distinct schema that owns at least one function. For
                // example, "sa" with functions in Sales and Salary gives two items, and typing
                // "sales" ranks Sales first.
                string schemaPrefix =
                    NormalizeSearchText(context.Schema);

                // Yalnızca function içeren schema'ları göster
                return items
                    .Where(x => x.IsFunction)
                    .Where(x =>
                        NormalizeSearchText(x.SchemaName)
                            .StartsWith(schemaPrefix))
                    .GroupBy(x => x.SchemaName)
                    .Select(x => new SqlCompletionItem
                    {
                        SchemaName = x.Key,
                        ItemType =
                            SqlCompletionItemType.Schema
                    })
                    .OrderBy(x =>
                        NormalizeSearchText(x.SchemaName) ==
                        schemaPrefix
                            ? 0
                            : 1)
                    .ThenBy(x => x.SchemaName)
                    .ToList();
            }

            // -------------------------------------------------
            // FUNCTION MODE
            // -------------------------------------------------
            string schema =
                NormalizeSearchText(context.Schema);

            // A blank schema or prefix normalises to "" and its filter below is skipped, so with
            // neither set every function is returned.
            string prefix =
                NormalizeSearchText(context.Prefix);

            IEnumerable<SqlCompletionItem> query =
                items.Where(x => x.IsFunction);

            if (!string.IsNullOrWhiteSpace(schema))
            {
                query = query.Where(x =>
                    NormalizeSearchText(x.SchemaName)
                        == schema);
            }

            if (!string.IsNullOrWhiteSpace(prefix))
            {
                query = query.Where(x =>
                    NormalizeSearchText(x.ObjectName)
                        .StartsWith(prefix));
            }

            // Functions whose name equals the prefix come first, then the rest by name.
            return query
                .OrderBy(x =>
                    NormalizeSearchText(
                        x.ObjectName) == prefix
                    ? 0
                    : 1)
                .ThenBy(x => x.ObjectName)
                .ToList();
        }

        /// <summary>
        /// Empties only this object-list cache; RefreshAsync clears the other caches separately.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }

        private static async Task<List<SqlCompletionItem>> LoadObjectsAsync(SsmsConnectionInfo connectionInfo)
        {
            var items = new List<SqlCompletionItem>();

            using (var connection = SsmsSqlConnectionFactory.Create(
                connectionInfo,
                connectionInfo.DatabaseName))
            {
                await connection.OpenAsync();

                // Selects user objects only (is_ms_shipped = 0) of types U, V, P, FN, IF and TF.
                // These are tables, views, procedures, and scalar, inline and multi-statement
                // table functions, ordered by schema and then name.
                const string sql = @"
                    SELECT
                        s.name AS SchemaName,
                        o.name AS ObjectName,
                        o.type AS ObjectType
                    FROM sys.objects o
                    INNER JOIN sys.schemas s
                        ON s.schema_id = o.schema_id
                    WHERE o.type IN ('U', 'V', 'P', 'FN', 'IF', 'TF')
                      AND o.is_ms_shipped = 0
                    ORDER BY
                        s.name,
                        o.name;
                ";

                using (var command = new SqlCommand(sql, connection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    int schemaOrdinal = reader.GetOrdinal("SchemaName");
                    int objectOrdinal = reader.GetOrdinal("ObjectName");
                    int typeOrdinal = reader.GetOrdinal("ObjectType");

                    while (await reader.ReadAsync())
                    {
                        // sys.objects.type is a char(2) column, so "U" arrives padded as "U " and
                        // is trimmed before the comparisons below.
                        string objectType = reader
                            .GetString(typeOrdinal)
                            .Trim();

                        // Any type other than U, V or P maps to Function; given the WHERE list,
                        // that covers FN, IF and TF.
                        items.Add(new SqlCompletionItem
                        {
                            SchemaName =
                                reader.GetString(schemaOrdinal),

                            ObjectName =
                                reader.GetString(objectOrdinal),

                            ItemType =
                                objectType == "U"
                                    ? SqlCompletionItemType.Table

                                    : objectType == "V"
                                        ? SqlCompletionItemType.View

                                        : objectType == "P"
                                            ? SqlCompletionItemType.Procedure

                                            : SqlCompletionItemType.Function
                        });
                    }

                    // After the objects, one Schema item per distinct schema name (case ignored)
                    // is appended in alphabetical order, with ObjectName also set to the schema
                    // name. Only schemas that own at least one listed object appear.
                    List<string> schemaNames = items
                        .Where(x => !string.IsNullOrWhiteSpace(x.SchemaName))
                        .Select(x => x.SchemaName)
                        .Distinct(
                            StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x)
                        .ToList();

                    foreach (string schemaName in schemaNames)
                    {
                        items.Add(new SqlCompletionItem
                        {
                            SchemaName = schemaName,
                            ObjectName = schemaName,
                            ItemType = SqlCompletionItemType.Schema
                        });
                    }
                }
            }

            return items;
        }

        private static string GetCacheKey(
            string serverName,
            string databaseName)
        {
            // For example, server "SRV" and database "Sales" give "SRV|Sales".
            return serverName + "|" + databaseName;
        }

        public static async Task<int> RefreshAsync(
    SsmsConnectionInfo connectionInfo)
        {
            // Returns 0 without clearing anything when the connection lacks a server or database,
            // the same guard GetObjectsAsync uses.
            if (connectionInfo == null)
            {
                return 0;
            }

            if (string.IsNullOrWhiteSpace(connectionInfo.ServerName) ||
                string.IsNullOrWhiteSpace(connectionInfo.DatabaseName))
            {
                return 0;
            }

            string cacheKey = GetCacheKey(
                connectionInfo.ServerName,
                connectionInfo.DatabaseName);

            lock (_lock)
            {
                // Removed before the reload, so a caller arriving meanwhile misses and loads on
                // its own instead of reading the old list.
                _cache.Remove(cacheKey);
            }

            // Tüm metadata cache'leri temizle
            SqlModuleDefinitionCache.Clear();
            SqlColumnMetadataCache.Clear();
            // SqlKeyMetadataCache.Clear and SqlModuleDefinitionCache.Clear empty their whole
            // dictionaries. A refresh of one database therefore discards key lists and definitions
            // cached for every server and database.
            SqlKeyMetadataCache.Clear();
            SqlForeignKeyMetadataCache.Clear();
            SqlIndexMetadataCache.Clear();
            SqlJoinMetadataCache.Clear();
            SqlJoinHistoryCache.Clear();

            // Tekrar yükle
            List<SqlCompletionItem> items =
                await LoadObjectsAsync(connectionInfo);

            lock (_lock)
            {
                _cache[cacheKey] = items;
            }

            // The count includes the added schema items; for example, 40 objects in 3 schemas
            // returns 43.
            return items.Count;
        }

        private static string NormalizeSearchText(string value)
        {
            // Null or blank input gives "", so a missing name matches only through StartsWith("")
            // or against an equally blank value.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value
                .Replace('İ', 'I')
                .Replace('ı', 'i')
                .ToUpperInvariant();
        }
    }
}
