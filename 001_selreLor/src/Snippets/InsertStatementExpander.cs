/*
 * Produces an INSERT statement template for a table from its column metadata on the server.
 * ExpandAsync opens a connection to the given database and collects the insertable columns in
 * column_id order. It then hands them to Build, which writes the column list and a VALUES list of
 * sample literals from GetSampleValue. Build also puts a | character into the first value. The
 * lookup uses the schema and table arguments, while the statement text uses the caller's written
 * name unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;
using selreLor.Metadata;

namespace selreLor.Snippets
{
    internal static class InsertStatementExpander
    {
        public static async Task<string> ExpandAsync(
            SsmsConnectionInfo connectionInfo,
            string databaseName,
            string schemaName,
            string tableName,
            string writtenName)
        {
            List<InsertColumnInfo> columns = new List<InsertColumnInfo>();

            using (SqlConnection connection =
                SsmsSqlConnectionFactory.Create(connectionInfo, databaseName))
            {
                await connection.OpenAsync();

                // The query filters out identity, computed, timestamp and rowversion columns, so
                // they never appear in the template. TYPE_NAME on system_type_id reports the
                // underlying system type, so alias types hit the same switch cases as their base
                // type.
                using (SqlCommand command = new SqlCommand(@"
                    SELECT
                        C.name,
                        TYPE_NAME(C.system_type_id) AS TypeName,
                        C.is_nullable
                    FROM sys.columns AS C
                    INNER JOIN sys.tables AS T
                        ON T.object_id = C.object_id
                    INNER JOIN sys.schemas AS S
                        ON S.schema_id = T.schema_id
                    WHERE T.name = @TableName
                      AND S.name = @SchemaName
                      AND C.is_identity = 0
                      AND C.is_computed = 0
                      AND TYPE_NAME(C.system_type_id)
                          NOT IN ('timestamp', 'rowversion')
                    ORDER BY C.column_id;
                ", connection))
                {
                    // Both names are passed as parameters sized 128, the SQL Server identifier
                    // length, rather than being concatenated into the query text.
                    command.Parameters.Add("@TableName", SqlDbType.NVarChar, 128).Value = tableName;
                    command.Parameters.Add("@SchemaName", SqlDbType.NVarChar, 128).Value = schemaName;

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A null type name is stored as an empty string, which GetSampleValue
                            // then sends to its default case.
                            columns.Add(new InsertColumnInfo
                            {
                                Name = reader.GetString(0),
                                TypeName = reader.IsDBNull(1)
                                    ? string.Empty
                                    : reader.GetString(1),
                                IsNullable = reader.GetBoolean(2)
                            });
                        }
                    }
                }
            }

            // This throws both for an unknown table and for a table whose columns were all
            // filtered out. The message lists the database, schema and table that were searched.
            if (columns.Count == 0)
            {
                throw new InvalidOperationException(
                    "Tablo bulunamadı veya INSERT edilebilir kolon yok.\r\n\r\n" +
                    "Database: " + databaseName + "\r\n" +
                    "Schema: " + schemaName + "\r\n" +
                    "Table: " + tableName
                );
            }

            return Build(writtenName, columns);
        }

        private static string Build(
            string writtenName,
            List<InsertColumnInfo> columns)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("INSERT INTO ");
            sb.AppendLine(writtenName);
            sb.AppendLine("(");

            // Column names are written exactly as stored, one per line, with a comma after every
            // name but the last.
            for (int i = 0; i < columns.Count; i++)
            {
                sb.Append("    ");
                sb.Append(columns[i].Name);

                if (i < columns.Count - 1)
                {
                    sb.Append(",");
                }

                sb.AppendLine();
            }

            sb.AppendLine(")");
            sb.AppendLine("VALUES");
            sb.AppendLine("(");

            // Values follow the same order as the column list, so the nth value lines up with the
            // nth column.
            for (int i = 0; i < columns.Count; i++)
            {
                sb.Append("    ");

                string value = GetSampleValue(columns[i]);

                // İlk satır value'sunda cursor marker:
                if (i == 0)
                {
                    value = AddCursorMarker(value);
                }

                sb.Append(value);

                if (i < columns.Count - 1)
                {
                    sb.Append(",");
                }

                sb.AppendLine();
            }

            sb.Append(")");

            return sb.ToString();
        }

        private static string AddCursorMarker(string value)
        {
            // An empty string literal gets the marker between its quotes, giving '|'. Any other
            // value gets it in front, so 0 becomes |0 and NULL becomes |NULL.
            if (value == "''")
            {
                return "'|'";
            }

            return "|" + value;
        }

        private static string GetSampleValue(InsertColumnInfo column)
        {
            // Nullability is checked before type, so a nullable int gets NULL, not 0. For Name
            // nvarchar NOT NULL, Note nvarchar NULL and Qty int NOT NULL, the values become '|',
            // NULL and 0.
            if (column.IsNullable)
            {
                return "NULL";
            }

            // Type names are trimmed and lowercased. Any type not listed, including an empty name,
            // falls back to an empty string literal rather than NULL.
            switch (column.TypeName?.Trim().ToLowerInvariant())
            {
                case "varchar":
                case "nvarchar":
                case "char":
                case "text":
                case "nchar":
                case "ntext":
                case "xml":
                    return "''";

                case "tinyint":
                case "decimal":
                case "numeric":
                case "smallint":
                case "real":
                case "float":
                case "money":
                case "int":
                case "bigint":
                case "smallmoney":
                    return "0";

                case "bit":
                    return "0";

                case "datetime":
                case "date":
                case "datetime2":
                case "smalldatetime":
                    return "GETDATE()";

                case "datetimeoffset":
                    return "SYSDATETIMEOFFSET()";

                case "time":
                    return "CAST(GETDATE() AS TIME)";

                case "uniqueidentifier":
                    return "NEWID()";

                case "image":
                case "binary":
                case "varbinary":
                    return "0x";

                default:
                    return "''";
            }
        }

        /// <summary>
        /// Holds one row of the column query and is visible only inside this class.
        /// </summary>
        private sealed class InsertColumnInfo
        {
            public string Name { get; set; }
            public string TypeName { get; set; }
            public bool IsNullable { get; set; }
        }
    }
}
