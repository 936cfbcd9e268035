/*
 * Fetches the stored text of one programmable object, plus the details needed to describe it.
 * GetDefinitionAsync opens a connection from SsmsSqlConnectionFactory and reads the object's id,
 * type code, definition, login and server time. For procedures and functions, it then reuses the
 * same open connection to list parameters through GetParametersAsync. For procedures, it also
 * parses the definition text and copies default values onto the matching parameters. The result is
 * null when no matching object with a module row exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace selreLor.Metadata
{
    /// <summary>
    /// Groups an object's definition with the database, schema and name it was asked for, and with
    /// the server-side login and time read alongside it.
    /// </summary>
    internal sealed class SqlObjectDefinition
    {
        public string ObjectType { get; set; }

        public string Definition { get; set; }

        public string DatabaseName { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        /// <summary>
        /// Result of ORIGINAL_LOGIN(), or an empty string when the server returned NULL.
        /// </summary>
        public string DatabaseUser { get; set; }

        /// <summary>
        /// Server time from GETDATE(), or the local clock when the column was NULL.
        /// </summary>
        public DateTime DatabaseDate { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is not null unless code assigns null to it.
        /// </summary>
        public List<SqlParameterInfo> Parameters { get; set; } =
            new List<SqlParameterInfo>();
    }

    internal static class SqlObjectDefinitionService
    {
        public static async Task<SqlObjectDefinition> GetDefinitionAsync(
            SsmsConnectionInfo connectionInfo,
            string databaseName,
            string schemaName,
            string objectName)
        {
            // One connection serves both the definition query and the parameter query, so it must
            // stay open until GetParametersAsync has finished.
            using (var connection =
                SsmsSqlConnectionFactory.Create(
                    connectionInfo,
                    databaseName))
            {
                await connection.OpenAsync();

                string type;
                string definition;
                int objectId;
                string databaseUser;
                DateTime databaseDate;

                // The inner join to sys.sql_modules leaves out objects that have no module row.
                // The type list limits matches to procedures, views, scalar, inline and
                // table-valued functions, and triggers.
                const string sql = @"
                    SELECT TOP 1
                        O.object_id,
                        O.type,
                        M.definition,
                        ORIGINAL_LOGIN() AS DatabaseUser,
                        GETDATE() AS DatabaseDate
                    FROM sys.objects O
                    INNER JOIN sys.schemas S
                        ON S.schema_id = O.schema_id
                    INNER JOIN sys.sql_modules M
                        ON M.object_id = O.object_id
                    WHERE O.name = @ObjectName
                      AND S.name = @SchemaName
                      AND O.type IN (
                        'P',
                        'V',
                        'FN',
                        'IF',
                        'TF',
                        'TR'
                    );
                ";

                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.Add(
                        "@ObjectName",
                        SqlDbType.NVarChar,
                        128).Value = objectName;

                    command.Parameters.Add(
                        "@SchemaName",
                        SqlDbType.NVarChar,
                        128).Value = schemaName;

                    // The reader is closed at the end of this block, before GetParametersAsync
                    // runs a second command on the same connection. Without multiple active result
                    // sets, a connection allows only one open reader at a time.
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (!await reader.ReadAsync())
                        {
                            // No matching row. The using blocks still close the reader and the
                            // connection.
                            return null;
                        }

                        objectId = reader.GetInt32(0);
                        // sys.objects.type is a padded char(2) column, so "P " becomes "P" here.
                        // The later string comparisons depend on this trim.
                        type = reader.GetString(1).Trim();
                        // The definition can be NULL, for example for an encrypted module. The
                        // default-value parser treats null as having no defaults.
                        definition = reader.IsDBNull(2) ? null : reader.GetString(2);
                        databaseUser = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                        databaseDate = reader.IsDBNull(4) ? DateTime.Now : reader.GetDateTime(4);


                    }
                }

                List<SqlParameterInfo> parameters;

                // Only procedures and the three function kinds have parameters to list. Views and
                // triggers get an empty list.
                if (string.Equals(
                        type,
                        "P",
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        type,
                        "FN",
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        type,
                        "IF",
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        type,
                        "TF",
                        StringComparison.OrdinalIgnoreCase))
                {
                    parameters = await GetParametersAsync(
                        connection,
                        objectId);
                }
                else
                {
                    parameters = new List<SqlParameterInfo>();
                }

                // sys.parameters does not hold T-SQL default values, so for procedures they are
                // recovered by parsing the definition text.
                if (string.Equals(
                        type,
                        "P",
                        StringComparison.OrdinalIgnoreCase) &&
                    parameters.Count > 0)
                {
                    var defaultValues =
                    Parsing.StoredProcedureParameterParser
                    .GetDefaultValues(definition);

                    foreach (var parameter in parameters)
                    {
                        // The parser's dictionary compares keys case-insensitively. A parameter
                        // with no parsed default keeps DefaultValue as null.
                        if (defaultValues.TryGetValue(
                            parameter.Name,
                            out var defaultValue))
                        {
                            parameter.DefaultValue = defaultValue;
                        }
                    }
                }

                return new SqlObjectDefinition
                {
                    ObjectType = type,
                    Definition = definition,
                    DatabaseName = databaseName,
                    SchemaName = schemaName,
                    ObjectName = objectName,
                    DatabaseUser = databaseUser,
                    DatabaseDate = databaseDate,
                    Parameters = parameters
                };
            }
        }

        /// <summary>
        /// Lists an object's parameters in declaration order, using a connection the caller has
        /// already opened. parameter_id &gt; 0 drops the row with id 0, which describes a
        /// function's return value. Joining on user_type_id yields the name of an alias type rather
        /// than its base type. max_length is smallint, and precision and scale are tinyint, which
        /// is why they are read with GetInt16 and GetByte.
        /// </summary>
        private static async Task<List<SqlParameterInfo>> GetParametersAsync(
            SqlConnection connection,
            int objectId)
        {
            var result = new List<SqlParameterInfo>();

            const string sql = @"
                SELECT
                    P.name,
                    T.name AS TypeName,
                    P.max_length,
                    P.precision,
                    P.scale,
                    P.is_output
                FROM sys.parameters P
                INNER JOIN sys.types T
                    ON P.user_type_id = T.user_type_id
                WHERE P.object_id = @ObjectId
                  AND P.parameter_id > 0
                ORDER BY P.parameter_id;
            ";

            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add(
                    "@ObjectId",
                    SqlDbType.Int).Value = objectId;

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        result.Add(new SqlParameterInfo
                        {
                            Name = reader.GetString(0),
                            TypeName = reader.GetString(1),
                            MaxLength = reader.GetInt16(2),
                            Precision = reader.GetByte(3),
                            Scale = reader.GetByte(4),
                            IsOutput = reader.GetBoolean(5)
                        });
                    }
                }
            }

            return result;
        }
    }
}
