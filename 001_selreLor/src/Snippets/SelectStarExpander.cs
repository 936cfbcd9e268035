/*
 * Turns the tables referenced around a cursor position into a comma-separated column list. The
 * active connection supplies the default database, and the parser supplies the FROM/JOIN tables at
 * the cursor. The metadata service is then queried once per table, in order, and each column is
 * prefixed with its table's alias when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using selreLor.Metadata;
using selreLor.Parsing;

namespace selreLor.Snippets
{
    internal static class SelectStarExpander
    {
        public static async Task<string> ExpandAsync(string sql, int cursorOffset, string targetAlias = null)
        {
            SsmsConnectionInfo connection = SsmsConnectionService.GetActiveConnection();

            if (connection == null)
            {
                throw new InvalidOperationException("Aktif SQL bağlantısı bulunamadı.");
            }

            List<TableReferenceInfo> tables = SelectContextParser.GetTablesAtPosition(sql, cursorOffset);

            // A null or empty table list is rejected before any metadata query runs.
            if (tables == null || tables.Count == 0)
            {
                throw new InvalidOperationException("FROM/JOIN içinde tablo bulunamadı.");
            }

            // When an alias is given, only tables whose alias matches it, ignoring case, are kept.
            // If none match, the list becomes empty and the loop below adds nothing.
            if (!string.IsNullOrWhiteSpace(targetAlias))
            {
                tables = tables
                    .Where(t =>
                        string.Equals(
                            t.Alias,
                            targetAlias,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            List<string> columnExpressions = new List<string>();

            // Not:
            // Tüm columnları tek listeye topluyoruz.
            // Alias varsa:
            //
            // t.column
            //
            // formatını kullanıyoruz.

            foreach (TableReferenceInfo table in tables)
            {
                string database =
                    !string.IsNullOrWhiteSpace(table.DatabaseName)
                        ? table.DatabaseName
                        : connection.DatabaseName;

                // When the reference leaves them blank, the database falls back to the
                // connection's current database and the schema falls back to dbo.
                string schema =
                    !string.IsNullOrWhiteSpace(table.SchemaName)
                        ? table.SchemaName
                        : "dbo";

                List<ColumnInfo> columns =
                    await SqlMetadataService.GetColumnsAsync(
                        connection,
                        database,
                        schema,
                        table.TableName);

                // A single table with no columns stops the whole expansion, even if earlier tables
                // already contributed columns.
                if (columns.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Kolon bulunamadı: "
                        + database
                        + "."
                        + schema
                        + "."
                        + table.TableName
                        + " Alias: "
                        + table.Alias);
                }

                foreach (ColumnInfo column in columns)
                {
                    if (!string.IsNullOrWhiteSpace(table.Alias))
                    {
                        columnExpressions.Add(
                            table.Alias + "." + column.Name);
                    }
                    else
                    {
                        columnExpressions.Add(column.Name);
                    }
                }
            }

            // The list can only be empty here when the alias filter removed every table.
            if (columnExpressions.Count == 0)
            {
                throw new InvalidOperationException(
                    "Kolon bilgisi bulunamadı.");
            }

            // Tables u(Id, Name) and o(Id) give u.Id, then u.Name and o.Id, each on a new line
            // indented four spaces. The first entry gets no indentation of its own.
            return string.Join(",\r\n    ", columnExpressions);
        }
    }
}
