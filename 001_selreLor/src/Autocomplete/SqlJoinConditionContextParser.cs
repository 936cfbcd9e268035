/*
 * Works out which tables an ON clause being typed should relate. The text before the caret must
 * end with the keyword ON. The table references of the current SELECT are parsed, the last becomes
 * the right table, and the nearest earlier distinct reference becomes the left table. Null is
 * returned whenever any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlJoinConditionContextParser
    {
        public static SqlJoinConditionContext Parse(string textBeforeCaret)
        {
            if (string.IsNullOrWhiteSpace(textBeforeCaret))
            {
                return null;
            }

            Match onMatch = Regex.Match(
                textBeforeCaret,
                @"(?is)\bON\s*$",
                RegexOptions.CultureInvariant);

            if (!onMatch.Success)
            {
                return null;
            }

            // Only the text before ON is scanned, starting at its last SELECT, so tables from
            // earlier statements or an enclosing query don't become candidates.
            string joinPart = textBeforeCaret.Substring(0, onMatch.Index);

            MatchCollection selectMatches = Regex.Matches(
                joinPart,
                @"(?i)\bSELECT\b",
                RegexOptions.CultureInvariant);

            if (selectMatches.Count > 0)
            {
                int lastSelectIndex = selectMatches[selectMatches.Count - 1].Index;
                joinPart = joinPart.Substring(lastSelectIndex);
            }

            List<SqlTableReference> tableReferences = SqlTableReferenceParser.Parse(joinPart);

            // A join pair needs at least two references.
            if (tableReferences == null || tableReferences.Count < 2)
            {
                return null;
            }

            SqlTableReference rightTable = tableReferences[tableReferences.Count - 1];

            SqlTableReference leftTable = FindLeftTable(tableReferences, rightTable);

            if (leftTable == null)
            {
                return null;
            }

            // LeftTables holds every reference before the right one, including any that
            // FindLeftTable skipped as identical to it.
            List<SqlTableReference> leftTables =
                tableReferences
                    .Take(tableReferences.Count - 1)
                    .ToList();

            return new SqlJoinConditionContext
            {
                LeftTable = leftTable,
                LeftTables = leftTables,
                RightTable = rightTable
            };
        }

        /// <summary>
        /// Walks backwards from the reference just before the right table. With A a, B b, C c
        /// parsed, C c is the right table and B b the left. In a self-join, dbo.T t1 then dbo.T t2
        /// still finds t1 because the aliases differ.
        /// </summary>
        private static SqlTableReference FindLeftTable(
            List<SqlTableReference> references,
            SqlTableReference rightTable)
        {
            for (int i = references.Count - 2; i >= 0; i--)
            {
                SqlTableReference candidate = references[i];

                if (!IsSameTable(candidate, rightTable))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Schema, object and alias must all match case-insensitively, and two nulls count as
        /// equal.
        /// </summary>
        private static bool IsSameTable(SqlTableReference left, SqlTableReference right)
        {
            return string.Equals(
                       left.SchemaName,
                       right.SchemaName,
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(
                       left.ObjectName,
                       right.ObjectName,
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(
                       left.Alias,
                       right.Alias,
                       StringComparison.OrdinalIgnoreCase);
        }
    }
}
