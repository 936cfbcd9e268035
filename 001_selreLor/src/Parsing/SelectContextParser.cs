/*
 * Lists the named tables referenced in T-SQL text, each with its alias. GetTables parses the whole
 * script and gives up if there is any parse error. GetTablesAtPosition keeps whatever tree the
 * parser produces, finds the statement that spans the cursor offset, and visits only that
 * statement. Both methods use TableVisitor, which records every named table reference it walks
 * past.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;
using System.IO;

namespace selreLor.Parsing
{
    internal static class SelectContextParser
    {
        public static List<TableReferenceInfo> GetTables(string sql)
        {
            // Passing true turns on quoted-identifier handling, so double-quoted text parses as
            // identifiers.
            var parser = new TSql160Parser(true);

            using (var reader = new StringReader(sql))
            {
                var fragment = parser.Parse(reader, out var errors);

                // Even a single parse error yields an empty list instead of a partial result.
                if (errors != null && errors.Count > 0)
                {
                    return new List<TableReferenceInfo>();
                }

                var visitor = new TableVisitor();
                fragment.Accept(visitor);
                return visitor.Tables;
            }
        }

        public static List<TableReferenceInfo> GetTablesAtPosition(
            string sql,
            int cursorOffset)
        {
            var parser = new TSql160Parser(true);

            using (var reader = new StringReader(sql))
            {
                // Parse errors are ignored here, so text that is only partly written still yields
                // whatever statements the parser recovered.
                var fragment = parser.Parse(reader, out var errors);

                if (fragment == null)
                {
                    return new List<TableReferenceInfo>();
                }

                var script = fragment as TSqlScript;

                if (script == null)
                {
                    return new List<TableReferenceInfo>();
                }

                TSqlStatement selectedStatement = null;

                foreach (var batch in script.Batches)
                {
                    foreach (var statement in batch.Statements)
                    {
                        var start = statement.StartOffset;
                        var end = statement.StartOffset + statement.FragmentLength;

                        // The end bound is inclusive, so a cursor just past the last character
                        // still counts. For example, a statement at offset 10 with length 20
                        // matches offsets 10 through 30. When two statements touch, the first one
                        // wins because of the break.
                        if (cursorOffset >= start && cursorOffset <= end)
                        {
                            selectedStatement = statement;
                            break;
                        }
                    }

                    if (selectedStatement != null)
                    {
                        break;
                    }
                }

                if (selectedStatement == null)
                {
                    return new List<TableReferenceInfo>();
                }

                var visitor = new TableVisitor();
                selectedStatement.Accept(visitor);
                return visitor.Tables;
            }
        }

        /// <summary>
        /// Collects a reference for each NamedTableReference reached during the walk, in visit
        /// order, and keeps duplicates.
        /// </summary>
        private sealed class TableVisitor : TSqlFragmentVisitor
        {
            public List<TableReferenceInfo> Tables { get; } = new List<TableReferenceInfo>();

            public override void ExplicitVisit(NamedTableReference node)
            {
                var identifiers = node.SchemaObject?.Identifiers;

                if (identifiers == null || identifiers.Count == 0)
                {
                    return;
                }

                string databaseName = null;
                string schemaName = null;
                string tableName;

                // The rightmost three parts are used, so in a four-part name the server part is
                // dropped.
                if (identifiers.Count >= 3)
                {
                    databaseName = identifiers[identifiers.Count - 3].Value;
                    schemaName = identifiers[identifiers.Count - 2].Value;
                    tableName = identifiers[identifiers.Count - 1].Value;
                }
                else if (identifiers.Count == 2)
                {
                    schemaName = identifiers[0].Value;
                    tableName = identifiers[1].Value;
                }
                else
                {
                    tableName = identifiers[0].Value;
                }

                // Parts left out of the written name stay null, and nothing here resolves them to
                // defaults.
                Tables.Add(new TableReferenceInfo
                {
                    DatabaseName = databaseName,
                    SchemaName = schemaName,
                    TableName = tableName,
                    Alias = node.Alias?.Value
                });

                // Calls the base visit so the walk continues into the node's children.
                base.ExplicitVisit(node);
            }
        }
    }

    internal sealed class TableReferenceInfo
    {
        public string DatabaseName { get; set; }

        public string SchemaName { get; set; }

        public string TableName { get; set; }

        public string Alias { get; set; }

        /// <summary>
        /// Returns the alias, or null if it is blank. There is no fallback to the table name.
        /// </summary>
        public string Prefix
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Alias))
                {
                    return null;
                }

                return Alias;
            }
        }
    }
}
