/*
 * Finds the procedures, views, functions and triggers in one database that reference a given
 * schema-qualified object. SearchAsync opens one connection and runs two passes that fill a shared
 * list. The first pass reads the dependency catalog. The second scans module definitions with a
 * LIKE filter and confirms each candidate with a regex in ContainsObjectReference. The text pass
 * skips objects already in the list, so an object found both ways keeps its Dependency entry. The
 * combined list is sorted by schema, then object name, before being returned.
 */
using selreLor.Diagnostics;
using selreLor.Metadata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace selreLor.Search.FindUsages
{
    internal static class FindUsagesService
    {
        public static async Task<List<FindUsagesResult>> SearchAsync(
            SsmsConnectionInfo connectionInfo,
            string databaseName,
            string schemaName,
            string objectName)
        {
            var result =
                new List<FindUsagesResult>();

            using (var connection =
                SsmsSqlConnectionFactory.Create(
                    connectionInfo,
                    databaseName))
            {
                // Both passes reuse this connection, so it is opened once and disposed when the
                // block ends.
                await connection.OpenAsync();

                // Order matters: dependency rows go in first, so the text pass's duplicate check
                // drops later Text rows for the same objects.
                await SearchDependenciesAsync(
                    connection,
                    schemaName,
                    objectName,
                    result);

                await SearchTextReferencesAsync(
                    connection,
                    schemaName,
                    objectName,
                    result);
            }

            // Neither query has an ORDER BY, so rows from both passes are sorted together here in
            // memory.
            return result
                .OrderBy(x => x.SchemaName)
                .ThenBy(x => x.ObjectName)
                .ToList();
        }

        private static async Task SearchDependenciesAsync(
            SqlConnection connection,
            string schemaName,
            string objectName,
            List<FindUsagesResult> result)
        {
            // A row with a NULL referenced schema, meaning the reference named no schema, also
            // counts. So an unqualified use of the same object name matches whatever schema was
            // requested. DISTINCT keeps one row per referencing object even when it references the
            // target several times. The explicit collation makes name comparison case- and
            // accent-insensitive.
            using (var command =
                new SqlCommand(@"
                SELECT DISTINCT
                    O.type,
                    S.name AS SchemaName,
                    O.name AS ObjectName
                FROM sys.sql_expression_dependencies AS D
                INNER JOIN sys.objects AS O
                    ON O.object_id = D.referencing_id
                INNER JOIN sys.schemas AS S
                    ON S.schema_id = O.schema_id
                WHERE D.referenced_entity_name =
                      @ObjectName COLLATE Latin1_General_100_CI_AI
                  AND (
                        D.referenced_schema_name IS NULL
                        OR
                        D.referenced_schema_name =
                        @SchemaName COLLATE Latin1_General_100_CI_AI
                      )
                  AND O.type IN (
                        'P',
                        'V',
                        'FN',
                        'IF',
                        'TF',
                        'TR'
                      );
            ",
                    connection))
            {
                // Both names are sent as NVarChar(128) parameters, the width of sysname.
                command.Parameters
                    .Add("@SchemaName", SqlDbType.NVarChar, 128)
                    .Value = schemaName;

                command.Parameters
                    .Add("@ObjectName", SqlDbType.NVarChar, 128)
                    .Value = objectName;

                using (var reader =
                    await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // The char(2) type code is padded for one-letter types, so it is trimmed
                        // before mapping.
                        var objectType =
                            reader.GetString(0).Trim();

                        result.Add(
                            new FindUsagesResult
                            {
                                ObjectType =
                                    GetObjectTypeName(
                                        objectType),

                                SchemaName =
                                    reader.GetString(1),

                                ObjectName =
                                    reader.GetString(2),

                                ReferenceType =
                                    "Dependency"
                            });
                    }
                }
            }
        }

        private static async Task SearchTextReferencesAsync(
            SqlConnection connection,
            string schemaName,
            string objectName,
            List<FindUsagesResult> result)
        {
            // This LIKE pre-filter is wide: underscores and brackets in the names act as
            // wildcards, and no word boundary is applied. ContainsObjectReference narrows the rows
            // afterwards. The written brackets of "[schema].[object]" are escaped as "[[]", since
            // a bare "[" would open a character class.
            using (var command =
                new SqlCommand(@"
  SELECT DISTINCT
      O.type,
      S.name AS SchemaName,
      O.name AS ObjectName,
      M.definition
  FROM sys.sql_modules AS M 
      INNER JOIN sys.objects AS O ON O.object_id = M.object_id
      INNER JOIN sys.schemas AS S ON S.schema_id = O.schema_id
  WHERE
  (
      M.definition COLLATE Latin1_General_100_CI_AI LIKE
      '%' + @SchemaName + '.' + @ObjectName + '%'
      OR
      M.definition COLLATE Latin1_General_100_CI_AI LIKE
      '%[[]' + @SchemaName + '].[[]' + @ObjectName + ']%'
  )
  AND O.type IN (
      'P',
      'V',
      'FN',
      'IF',
      'TF',
      'TR'
  );
          ",
                    connection))
            {
                command.Parameters
                    .Add("@SchemaName", SqlDbType.NVarChar, 128)
                    .Value = schemaName;

                command.Parameters
                    .Add("@ObjectName", SqlDbType.NVarChar, 128)
                    .Value = objectName;

                using (var reader =
                    await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var objectType =
                            reader.GetString(0).Trim();

                        var foundSchemaName =
                            reader.GetString(1);

                        var foundObjectName =
                            reader.GetString(2);

                        var definition =
                            reader.IsDBNull(3)
                                ? string.Empty
                                : reader.GetString(3);

                        // The regex confirms a bounded reference. Rows that matched only through
                        // LIKE wildcards, or as part of a longer name, are dropped here.
                        if (!ContainsObjectReference(
                                definition,
                                schemaName,
                                objectName))
                        {
                            continue;
                        }

                        // Checks, case-insensitively, every entry so far, both Dependency rows and
                        // earlier Text rows, so each object appears at most once. Example: if the
                        // dependency pass added "Sales.GetOrders", a Text row for
                        // "sales.getorders" is skipped.
                        if (result.Any(
                                x =>
                                    string.Equals(
                                        x.SchemaName,
                                        foundSchemaName,
                                        StringComparison.OrdinalIgnoreCase)
                                    &&
                                    string.Equals(
                                        x.ObjectName,
                                        foundObjectName,
                                        StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        result.Add(
                            new FindUsagesResult
                            {
                                ObjectType =
                                    GetObjectTypeName(
                                        objectType),

                                SchemaName =
                                    foundSchemaName,

                                ObjectName =
                                    foundObjectName,

                                ReferenceType =
                                    "Text"
                            });
                    }
                }
            }
        }

        private static string GetObjectTypeName(
            string objectType)
        {
            // FN, IF and TF all display as FUNCTION, and any other code is returned as given.
            switch (objectType)
            {
                case "P":
                    return "SP";

                case "V":
                    return "VIEW";

                case "FN":
                case "IF":
                case "TF":
                    return "FUNCTION";

                case "TR":
                    return "TRIGGER";

                default:
                    return objectType;
            }
        }

        private static bool ContainsObjectReference(
            string definition,
            string schemaName,
            string objectName)
        {
            // A blank definition never counts as a reference.
            if (string.IsNullOrWhiteSpace(definition))
            {
                return false;
            }

            // Escaping makes names that contain regex metacharacters, such as '$' or '+', match
            // literally.
            var schemaPattern =
                 Regex.Escape(schemaName);

            var objectPattern =
                Regex.Escape(objectName);

            // The reference must not be preceded or followed by a word character. Each part may be
            // bare or bracketed, and whitespace may surround the dot. For Customer and
            // SecureLogin, "EXEC [Customer] . SecureLogin" and "Customer.[SecureLogin](" match,
            // while "Customer.SecureLogin2" and "XCustomer.SecureLogin" do not.
            var pattern =
                @"(?<![\w])"
                + @"(?:\[" + schemaPattern + @"\]|" + schemaPattern + @")"
                + @"\s*\.\s*"
                + @"(?:\[" + objectPattern + @"\]|" + objectPattern + @")"
                + @"(?![\w])";

            // IgnoreCase lets differently cased references pass, in line with the case-insensitive
            // LIKE before it.
            return Regex.IsMatch(
                definition,
                pattern,
                RegexOptions.IgnoreCase);
        }
    }
}
