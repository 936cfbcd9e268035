/*
 * Reads a table's column list from the server's catalog views. GetColumnsAsync builds a connection
 * string from the SSMS connection details, opens its own connection, and runs one parameterized
 * query. It returns the columns in column_id order. The connection is disposed before the method
 * returns, so nothing stays open between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace selreLor.Metadata
{
    internal static class SqlMetadataService
    {
        public static async Task<List<ColumnInfo>> GetColumnsAsync(
            SsmsConnectionInfo connectionInfo,
            string databaseName,
            string schemaName,
            string tableName)
        {
            var result = new List<ColumnInfo>();

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = connectionInfo.ServerName,
                InitialCatalog = databaseName,
                TrustServerCertificate = true,
                ApplicationName = "selreLor"
            };

            // An AuthenticationType of 1 uses the stored login name and password. Any other value
            // falls back to Windows integrated security.
            if (connectionInfo.AuthenticationType == 1)
            {
                builder.IntegratedSecurity = false;
                builder.UserID = connectionInfo.UserName;
                builder.Password = connectionInfo.Password;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                await connection.OpenAsync();

                // The filter matches any sys.objects row with the given name and schema, so a
                // view's columns come back as well as a table's. If nothing matches, the loop
                // never runs and an empty list is returned. Ordering by column_id keeps the
                // declaration order.
                const string sql = @"
                    SELECT
                        C.name,
                        C.column_id
                    FROM sys.columns C
                    INNER JOIN sys.objects O
                        ON O.object_id = C.object_id
                    INNER JOIN sys.schemas S
                        ON S.schema_id = O.schema_id
                    WHERE O.name = @TableName
                      AND S.name = @SchemaName
                    ORDER BY C.column_id;
                ";

                using (var command = new SqlCommand(sql, connection))
                {
                    // Both values are sent as typed nvarchar(128) parameters, the length of a
                    // sysname, rather than being concatenated into the query text.
                    command.Parameters.Add("@TableName", SqlDbType.NVarChar, 128).Value = tableName;
                    command.Parameters.Add("@SchemaName", SqlDbType.NVarChar, 128).Value = schemaName;

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            result.Add(new ColumnInfo
                            {
                                Name = reader.GetString(0),
                                Ordinal = reader.GetInt32(1)
                            });
                        }
                    }
                }
            }

            // The list holds one ColumnInfo per catalog row and may be empty.
            return result;
        }
    }
}
