/*
 * Walks a parsed T-SQL tree and records equalities between columns of two different tables found
 * in qualified-join ON conditions. For each join it first registers the tables on both sides under
 * their alias and object name. It then resolves each compared column's qualifier through that map
 * and adds or counts a relation in the caller's list. The map lives as long as the visitor and
 * accumulates across its joins, so a later table with the same alias or name replaces an earlier
 * one.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace selreLor.Autocomplete
{
    internal sealed class SqlJoinHistoryVisitor : TSqlFragmentVisitor
    {
        private readonly List<SqlJoinHistoryRelation> _relations;
        /// <summary>
        /// Maps an alias or a bare object name to its table reference, case-insensitively. Both
        /// keys of one table point at the same reference.
        /// </summary>
        private readonly Dictionary<string, NamedTableReference> _tables = new Dictionary<string, NamedTableReference>(StringComparer.OrdinalIgnoreCase);

        public SqlJoinHistoryVisitor(List<SqlJoinHistoryRelation> relations)
        {
            _relations = relations;
        }

        /// <summary>
        /// The outer join is handled before base.ExplicitVisit descends, but CollectTables has
        /// already registered tables inside nested joins. So in "A a JOIN B b ON ... JOIN C c ON
        /// c.AId = a.Id", the last condition can resolve a. Nested joins visited afterwards only
        /// rewrite the same entries.
        /// </summary>
        public override void ExplicitVisit(QualifiedJoin node)
        {
            RegisterTables(node.FirstTableReference);
            RegisterTables(node.SecondTableReference);

            AddRelationsFromCondition(node.SearchCondition);

            base.ExplicitVisit(node);
        }

        private void RegisterTables(TableReference tableReference)
        {
            List<NamedTableReference> tables = GetTables(tableReference);

            foreach (var table in tables)
            {
                // An aliased table is stored under both keys, so "dbo.Orders o" gives "o" and
                // "Orders".
                string alias = (table as TableReferenceWithAlias)?.Alias?.Value;

                if (!string.IsNullOrWhiteSpace(alias))
                {
                    _tables[alias] = table;
                }

                string objectName = GetObjectName(table);

                if (!string.IsNullOrWhiteSpace(objectName))
                {
                    _tables[objectName] = table;
                }
            }
        }

        /// <summary>
        /// AND and OR are both descended, and parentheses are unwrapped. So "(a.X = b.X AND a.Y =
        /// b.Y) OR a.Z = b.Z" yields three comparisons. Other predicates, such as IN or IS NULL,
        /// are ignored.
        /// </summary>
        private void AddRelationsFromCondition(BooleanExpression expression)
        {
            if (expression == null)
            {
                return;
            }

            if (expression is BooleanComparisonExpression comparison)
            {
                AddRelationFromComparison(comparison);
                return;
            }

            if (expression is BooleanBinaryExpression binary)
            {
                AddRelationsFromCondition(binary.FirstExpression);
                AddRelationsFromCondition(binary.SecondExpression);
                return;
            }

            if (expression is BooleanParenthesisExpression parenthesis)
            {
                AddRelationsFromCondition(parenthesis.Expression);
            }
        }

        private void AddRelationFromComparison(BooleanComparisonExpression comparison)
        {
            // Only "=" between two column references counts. Comparisons with literals, variables
            // or functions are skipped.
            if (comparison.ComparisonType != BooleanComparisonType.Equals)
            {
                return;
            }

            if (!(comparison.FirstExpression is ColumnReferenceExpression left))
            {
                return;
            }

            if (!(comparison.SecondExpression is ColumnReferenceExpression right))
            {
                return;
            }

            string leftTableName = GetColumnTableName(left);
            string rightTableName = GetColumnTableName(right);

            string leftColumnName = GetColumnName(left);
            string rightColumnName = GetColumnName(right);

            if (string.IsNullOrWhiteSpace(leftColumnName) || string.IsNullOrWhiteSpace(rightColumnName))
            {
                return;
            }

            // Both sides must be qualified, because a bare column such as Id has no table to
            // resolve.
            if (string.IsNullOrWhiteSpace(leftTableName) || string.IsNullOrWhiteSpace(rightTableName))
            {
                return;
            }

            // Two columns under one qualifier, as in a.X = a.Y, are skipped. A self-join with
            // distinct aliases passes and is stored with the same table on both sides.
            if (string.Equals(leftTableName, rightTableName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A qualifier that matches no registered alias or name, such as a derived table's
            // alias, drops the comparison.
            if (!_tables.TryGetValue(leftTableName, out NamedTableReference leftTable))
            {
                return;
            }

            if (!_tables.TryGetValue(rightTableName, out NamedTableReference rightTable))
            {
                return;
            }

            AddRelation(leftTable, leftColumnName, rightTable, rightColumnName);
        }

        /// <summary>
        /// Takes the second-to-last part: "o.CustomerId" gives "o", and "dbo.Orders.Id" gives
        /// "Orders", which then resolves by object name.
        /// </summary>
        private static string GetColumnTableName(ColumnReferenceExpression column)
        {
            var identifiers = column.MultiPartIdentifier?.Identifiers;

            if (identifiers == null || identifiers.Count < 2)
            {
                return string.Empty;
            }

            return identifiers[identifiers.Count - 2].Value;
        }

        private static string GetColumnName(ColumnReferenceExpression column)
        {
            var identifiers = column.MultiPartIdentifier?.Identifiers;

            if (identifiers == null || identifiers.Count == 0)
            {
                return string.Empty;
            }

            return identifiers[identifiers.Count - 1].Value;
        }

        private void AddRelation(
            NamedTableReference leftTable,
            string leftColumnName,
            NamedTableReference rightTable,
            string rightColumnName)
        {
            string leftSchema = GetSchemaName(leftTable);
            string leftObject = GetObjectName(leftTable);

            string rightSchema = GetSchemaName(rightTable);
            string rightObject = GetObjectName(rightTable);

            if (string.IsNullOrWhiteSpace(leftObject) || string.IsNullOrWhiteSpace(rightObject))
            {
                return;
            }

            // Linear search over the shared list. Because IsSameRelation matches either
            // orientation, "a.X = b.Y" followed by "b.Y = a.X" leaves one relation with UsageCount
            // 2.
            SqlJoinHistoryRelation existing = _relations.Find(x =>
                IsSameRelation(
                    x,
                    leftSchema,
                    leftObject,
                    leftColumnName,
                    rightSchema,
                    rightObject,
                    rightColumnName));

            if (existing != null)
            {
                existing.UsageCount++;
                return;
            }

            _relations.Add(new SqlJoinHistoryRelation
            {
                LeftSchemaName = leftSchema,
                LeftObjectName = leftObject,
                LeftColumnName = leftColumnName,
                RightSchemaName = rightSchema,
                RightObjectName = rightObject,
                RightColumnName = rightColumnName,
                UsageCount = 1
            });
        }

        /// <summary>
        /// Only named tables and qualified joins are followed. Derived tables, table-valued
        /// functions and unqualified joins such as CROSS JOIN contribute no tables, along with
        /// anything nested inside them.
        /// </summary>
        private static List<NamedTableReference> GetTables(TableReference tableReference)
        {
            List<NamedTableReference> result = new List<NamedTableReference>();
            CollectTables(tableReference, result);
            return result;
        }

        private static void CollectTables(
            TableReference tableReference,
            List<NamedTableReference> result)
        {
            if (tableReference is NamedTableReference namedTable)
            {
                result.Add(namedTable);
                return;
            }

            if (tableReference is QualifiedJoin join)
            {
                CollectTables(join.FirstTableReference, result);
                CollectTables(join.SecondTableReference, result);
            }
        }

        /// <summary>
        /// Returns the second-to-last part, so "db.dbo.T" gives "dbo" and a bare "T" gives an empty
        /// string. Schemas compare literally, so "dbo.T" and "T" form separate relations.
        /// </summary>
        private static string GetSchemaName(NamedTableReference table)
        {
            var identifiers = (table.SchemaObject as MultiPartIdentifier)?.Identifiers;

            if (identifiers == null || identifiers.Count < 2)
            {
                return string.Empty;
            }

            return identifiers[identifiers.Count - 2].Value;
        }

        private static string GetObjectName(NamedTableReference table)
        {
            var identifiers = (table.SchemaObject as MultiPartIdentifier)?.Identifiers;

            if (identifiers == null || identifiers.Count == 0)
            {
                return string.Empty;
            }

            return identifiers[identifiers.Count - 1].Value;
        }

        private static bool IsSameRelation(
            SqlJoinHistoryRelation relation,
            string leftSchema,
            string leftObject,
            string leftColumn,
            string rightSchema,
            string rightObject,
            string rightColumn)
        {
            bool sameDirection =
                IsSameTable(relation.LeftSchemaName, relation.LeftObjectName, leftSchema, leftObject) &&
                string.Equals(relation.LeftColumnName, leftColumn, StringComparison.OrdinalIgnoreCase) &&
                IsSameTable(relation.RightSchemaName, relation.RightObjectName, rightSchema, rightObject) &&
                string.Equals(relation.RightColumnName, rightColumn, StringComparison.OrdinalIgnoreCase);

            bool reverseDirection =
                IsSameTable(relation.LeftSchemaName, relation.LeftObjectName, rightSchema, rightObject) &&
                string.Equals(relation.LeftColumnName, rightColumn, StringComparison.OrdinalIgnoreCase) &&
                IsSameTable(relation.RightSchemaName, relation.RightObjectName, leftSchema, leftObject) &&
                string.Equals(relation.RightColumnName, leftColumn, StringComparison.OrdinalIgnoreCase);

            return sameDirection || reverseDirection;
        }

        private static bool IsSameTable(
            string schema1,
            string object1,
            string schema2,
            string object2)
        {
            return string.Equals(schema1, schema2, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(object1, object2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
