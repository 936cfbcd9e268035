/*
 * Searches the text of SQL modules in one database for a string and returns one result per
 * matching procedure, view, function or trigger. SearchAsync checks its inputs, opens a connection
 * through the shared factory, runs a single parameterized query and maps each row.
 * GetObjectTypeName turns the catalog type code into a display label. GetMatchText cuts a one-line
 * snippet around the first match position the server reported. Rows arrive sorted by schema, then
 * object name.
 */
using System.Data;
using selreLor.Metadata;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System;

namespace selreLor.Search.DatabaseObjectSearch
{
    internal static class DatabaseObjectSearchService
    {
        public static async Task<List<DatabaseObjectSearchResult>>
            SearchAsync(
                SsmsConnectionInfo connectionInfo,
                string databaseName,
                string searchText)
        {
            var result =
                new List<DatabaseObjectSearchResult>();

            // A null connection, a blank database name or blank search text each give an empty
            // list without contacting the server.
            if (connectionInfo == null)
            {
                return result;
            }

            if (string.IsNullOrWhiteSpace(
                    databaseName))
            {
                return result;
            }

            if (string.IsNullOrWhiteSpace(
                    searchText))
            {
                return result;
            }

            using (var connection =
                SsmsSqlConnectionFactory.Create(
                    connectionInfo,
                    databaseName))
            {
                await connection.OpenAsync();

                // The CI_AI collation makes the match case- and accent-insensitive whatever the
                // database collation is. CHARINDEX runs in WHERE to keep matching rows, and again
                // in SELECT to return the 1-based position of the first match. On nvarchar(max)
                // definitions it yields bigint, hence the cast so that GetInt32 can read it.
                using (var command =
                    new SqlCommand(@"
                    SELECT
                        O.type,
                        S.name AS SchemaName,
                        O.name AS ObjectName,
                        M.definition,
                        CAST(
                            CHARINDEX(
                                @SearchText COLLATE Latin1_General_100_CI_AI,
                                M.definition COLLATE Latin1_General_100_CI_AI
                            ) AS int
                        ) AS MatchIndex
                    FROM sys.sql_modules AS M
                    INNER JOIN sys.objects AS O
                        ON O.object_id = M.object_id
                    INNER JOIN sys.schemas AS S
                        ON S.schema_id = O.schema_id
                    WHERE CHARINDEX(
                            @SearchText COLLATE Latin1_General_100_CI_AI,
                            M.definition COLLATE Latin1_General_100_CI_AI
                          ) > 0
                      AND O.type IN (
                            'P',   -- Stored Procedure
                            'V',   -- View
                            'FN',  -- Scalar Function
                            'IF',  -- Inline Table-Valued Function
                            'TF',  -- Table-Valued Function
                            'TR'   -- Trigger
                        )
                    ORDER BY
                        S.name,
                        O.name;
                ",
                        connection))
                {
                    // The search text is sent as a typed parameter rather than spliced into the
                    // SQL text.
                    command.Parameters
                        .Add(
                            "@SearchText",
                            SqlDbType.NVarChar,
                            4000)
                        .Value =
                        searchText;

                    using (var reader =
                        await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // sys.objects.type is char(2), so one-letter codes arrive padded, as
                            // "P "; trimming makes them match the cases in GetObjectTypeName.
                            var objectType =
                                reader.GetString(0)
                                .Trim();

                            var schemaName =
                                reader.GetString(1);

                            var objectName =
                                reader.GetString(2);

                            // A NULL definition becomes an empty string, which GetMatchText turns
                            // into an empty snippet.
                            var definition =
                                reader.IsDBNull(3)
                                    ? string.Empty
                                    : reader.GetString(3);

                            var matchIndex =
                                reader.IsDBNull(4)
                                    ? 0
                                    : reader.GetInt32(4);

                            result.Add(
                                new DatabaseObjectSearchResult
                                {
                                    ObjectType =
                                        GetObjectTypeName(objectType),

                                    SchemaName =
                                        schemaName,

                                    ObjectName =
                                        objectName,

                                    Definition =
                                        definition,

                                    MatchText =
                                    GetMatchText(
                                        definition,
                                        searchText,
                                        matchIndex)
                                });
                        }
                    }
                }
            }

            return result;
        }

        private static string GetMatchText(
            string definition,
            string searchText,
            int matchIndex)
        {
            // A blank definition, or a position of zero or less (CHARINDEX's not-found value),
            // gives an empty snippet.
            if (string.IsNullOrWhiteSpace(definition))
            {
                return string.Empty;
            }

            if (matchIndex <= 0)
            {
                return string.Empty;
            }

            // CHARINDEX is 1-based. The window starts up to 60 characters before the match and
            // spans the search text plus 120, clipped at the end of the definition. Example:
            // "Order" at position 200 in a 500-character definition gives zero-based 199, start
            // 139, length min(361, 125) = 125. That keeps characters 139 to 263: 60 before, the
            // match, and 60 after. At position 30, the start clamps to 0 and the first 125
            // characters are taken.
            var zeroBasedIndex =
                matchIndex - 1;

            var startIndex =
                Math.Max(
                    0,
                    zeroBasedIndex - 60);

            var length =
                Math.Min(
                    definition.Length - startIndex,
                    searchText.Length + 120);

            // Line breaks become spaces and the ends are trimmed, so the snippet fits on one grid
            // line.
            return definition
                .Substring(
                    startIndex,
                    length)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        private static string GetObjectTypeName(
            string objectType)
        {
            // Codes outside the six listed are returned unchanged; the query's type filter keeps
            // such codes out of its results.
            switch (objectType)
            {
                case "P":
                    return "SP";

                case "V":
                    return "VIEW";

                case "FN":
                    return "FUNCTION";

                case "IF":
                    return "FUNCTION";

                case "TF":
                    return "FUNCTION";

                case "TR":
                    return "TRIGGER";

                default:
                    return objectType;
            }
        }
    }
}
