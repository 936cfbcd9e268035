/*
 * Flags a T-SQL batch as dangerous when it holds a DELETE or UPDATE with no WHERE clause, or any
 * TRUNCATE TABLE. Analyze parses the text with the ScriptDom parser and walks the tree with a
 * visitor that keeps the first such statement it meets. An empty batch, an unparsed one or one
 * with no such statement gives a result with IsDangerous false.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace selreLor.DangerousQuery
{
    internal static class DangerousQueryAnalyzer
    {
        public static DangerousQueryResult Analyze(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return new DangerousQueryResult();

            // The true argument turns on quoted identifiers, so double-quoted text parses as an
            // identifier.
            var parser = new TSql160Parser(true);

            IList<ParseError> errors;
            TSqlFragment fragment;

            using (var reader = new StringReader(sql))
            {
                // Parse errors are collected but not read; whatever tree the parser returns is
                // still walked.
                fragment = parser.Parse(reader, out errors);
            }
            if (fragment == null)
                return new DangerousQueryResult();

            var visitor = new DangerousStatementVisitor();

            fragment.Accept(visitor);

            return visitor.Result ?? new DangerousQueryResult();
        }

        private sealed class DangerousStatementVisitor
            : TSqlFragmentVisitor
        {
            /// <summary>
            /// Stays null until a dangerous statement is seen; the check at the top of each visit
            /// keeps the first one found in batch order.
            /// </summary>
            public DangerousQueryResult Result { get; private set; }

            public override void
                ExplicitVisit(DeleteStatement node)
            {
                if (Result != null)
                    return;

                // A missing specification is flagged the same way as a missing WHERE clause.
                if (node.DeleteSpecification?.WhereClause == null)
                {
                    Result = new DangerousQueryResult
                    {
                        IsDangerous = true,
                        StatementType = "DELETE",
                        Reason =
                            "DELETE statement does not contain a WHERE clause."
                    };
                }
            }

            public override void
                ExplicitVisit(UpdateStatement node)
            {
                if (Result != null)
                    return;

                if (node.UpdateSpecification?.WhereClause == null)
                {
                    Result = new DangerousQueryResult
                    {
                        IsDangerous = true,
                        StatementType = "UPDATE",
                        Reason =
                            "UPDATE statement does not contain a WHERE clause."
                    };
                }
            }

            public override void
                ExplicitVisit(TruncateTableStatement node)
            {
                if (Result != null)
                    return;

                // TRUNCATE is flagged with no further check.
                Result = new DangerousQueryResult
                {
                    IsDangerous = true,
                    StatementType = "TRUNCATE",
                    Reason =
                        "TRUNCATE TABLE affects all rows in the table."
                };
            }
        }
    }
}
