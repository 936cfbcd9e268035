/*
 * Cuts out the SQL statement that completion should work on, so later parsing sees only that
 * statement. The one-argument overload keeps the text after the last ";" and returns it from the
 * last SELECT, INSERT, UPDATE, DELETE or MERGE keyword. Failing that, it tries a final line
 * holding a partly typed keyword, and only then parses with the ScriptDom TSql160Parser and the
 * nested StatementVisitor. The two-argument overload works on the whole editor text and a caret
 * offset, using the same keyword pattern bounded by ";" on both sides.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace selreLor.Autocomplete
{
    internal static class SqlStatementScopeParser
    {
        public static string GetCurrentStatementText(
            string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return string.Empty;
            }

            // A ";" ends a statement, so only the text after the last one is searched.
            sql = sql.Substring(sql.LastIndexOf(';') + 1);

            if (string.IsNullOrWhiteSpace(sql))
            {
                return string.Empty;
            }

            // Son statement keyword'ünü bul.
            MatchCollection keywordMatches =
                Regex.Matches(
                    sql,
                    @"(?im)(?<![A-Za-z0-9_$#@])(?:SELECT|INSERT|UPDATE|DELETE|MERGE)\b",
                    RegexOptions.CultureInvariant);

            // Keyword varsa yalnızca son statement'ı al
            if (keywordMatches.Count > 0)
            {
                // The lookbehind rejects a keyword preceded by a letter, digit, _, $, # or @, and
                // \b rejects "SELECTED". The last match wins even inside a subquery: "SELECT a
                // FROM t WHERE b IN (SELECT c" returns "SELECT c".
                Match lastMatch =
                    keywordMatches[
                        keywordMatches.Count - 1];

                return sql
                    .Substring(
                        lastMatch.Index)
                    .TrimStart();
            }

            // Keyword tamamlanmamışsa ama
            // son satır bir statement başlangıcı ise
            // onu döndür
            string pendingStatement =
                GetPendingStatementText(sql);

            // Reached only when no full keyword is present, for example when the last line starts
            // with "SEL" or "upd".
            if (pendingStatement != null)
            {
                return pendingStatement;
            }

            // Parse errors do not stop this path; whatever fragment the parser returns is walked.
            TSql160Parser parser =
                new TSql160Parser(
                    initialQuotedIdentifiers: true);

            using (StringReader reader =
                new StringReader(sql))
            {
                TSqlFragment fragment =
                    parser.Parse(
                        reader,
                        out IList<ParseError> errors);

                if (fragment == null)
                {
                    return sql;
                }

                StatementVisitor statementVisitor = new StatementVisitor();

                fragment.Accept(statementVisitor);

                // Chooses the collected statement with the greatest start offset inside the text.
                TSqlStatement lastStatement =
                    statementVisitor.Statements
                        .Where(x =>
                            x.StartOffset < sql.Length)
                        .OrderByDescending(x =>
                            x.StartOffset)
                        .FirstOrDefault();

                if (lastStatement == null)
                {
                    return sql;
                }

                int end =
                    lastStatement.StartOffset +
                    lastStatement.FragmentLength;

                // If non-blank text follows the end of that statement, the trailing text is
                // returned instead; otherwise the statement is returned from its start.
                if (end < sql.Length)
                {
                    string tail =
                        sql.Substring(end);

                    if (!string.IsNullOrWhiteSpace(tail))
                    {
                        return tail.TrimStart();
                    }
                }

                return sql
                    .Substring(
                        lastStatement.StartOffset)
                    .TrimStart();
            }
        }

        /// <summary>
        /// Returns the text from the last keyword at or before the caret up to the next keyword or
        /// ";"; the caret is clamped to the text bounds, and the result is empty if no keyword
        /// precedes it since the last ";".
        /// </summary>
        public static string GetCurrentStatementText(
                string fullText,
                int caretPosition)
        {
            if (string.IsNullOrWhiteSpace(fullText))
            {
                return string.Empty;
            }

            if (caretPosition < 0)
            {
                caretPosition = 0;
            }

            if (caretPosition > fullText.Length)
            {
                caretPosition = fullText.Length;
            }

            MatchCollection matches =
                Regex.Matches(
                    fullText,
                    @"(?im)(?<![A-Za-z0-9_$#@])(?:SELECT|INSERT|UPDATE|DELETE|MERGE)\b",
                    RegexOptions.CultureInvariant);

            // statementStart is just after the last ";" before the caret (0 if none), and
            // statementEnd is the first ";" at or after the caret (-1 if none). For example,
            // "SELECT 1; SELECT a FROM t" with the caret at the end gives start 9 and end -1.
            int statementStart = caretPosition > 0 ? fullText.LastIndexOf(';', caretPosition - 1) + 1 : 0;
            int statementEnd = fullText.IndexOf(';', caretPosition);

            Match currentMatch = null;
            Match nextMatch = null;

            // Matches come in text order, so the loop keeps the last keyword between
            // statementStart and the caret and stops at the first keyword after the caret.
            foreach (Match match in matches)
            {
                if (match.Index < statementStart)
                {
                    continue;
                }

                if (match.Index <= caretPosition)
                {
                    currentMatch = match;
                }
                else
                {
                    nextMatch = match;
                    break;
                }
            }

            if (currentMatch == null)
            {
                return string.Empty;
            }

            int start = currentMatch.Index;

            int lastStart =
                nextMatch != null
                    ? nextMatch.Index
                    : fullText.Length;

            // The slice ends at whichever comes first: the next keyword, the next ";" or the text
            // end. With the caret before the inner SELECT in "SELECT a FROM t WHERE x IN (SELECT b
            // FROM u)", the result is "SELECT a FROM t WHERE x IN (".
            if (statementEnd >= 0 && statementEnd < lastStart)
            {
                lastStart = statementEnd;
            }

            int length = lastStart - start;

            return fullText
                .Substring(start, length)
                .Trim();
        }

        /// <summary>
        /// Matches a final line that starts with any leading part of a statement keyword, such as
        /// "SEL" or "UPD", and returns that line from the keyword on; \z anchors it to the end of
        /// the text, so an earlier line never matches.
        /// </summary>
        private static string GetPendingStatementText(
            string sql)
        {
            Match match =
                Regex.Match(
                    sql,
                    @"
                    (?im)
                    ^[ \t]*
                    (?<text>
                        S(?:E(?:L(?:E(?:C(?:T)?)?)?)?)?
                    |
                        I(?:N(?:S(?:E(?:R(?:T)?)?)?)?)?
                    |
                        U(?:P(?:D(?:A(?:T(?:E)?)?)?)?)?
                    |
                        D(?:E(?:L(?:E(?:T(?:E)?)?)?)?)?
                    |
                        M(?:E(?:R(?:G(?:E)?)?)?)?
                    )
                    [^\r\n]*
                    \z
                ",
                    RegexOptions.IgnorePatternWhitespace |
                    RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return null;
            }

            // (?i) makes the match case-insensitive. Because a keyword may be cut after its first
            // letter, any last line starting with S, I, U, D or M matches; for example, "  sel
            // dbo." gives "sel dbo." and "MyTable" gives "MyTable".
            return match.Groups["text"].Value;
        }

        /// <summary>
        /// Collects SELECT, INSERT, UPDATE, DELETE and MERGE nodes in visit order. The overrides do
        /// not call base.ExplicitVisit, so a collected statement's children are not walked and
        /// statements nested inside it are not added.
        /// </summary>
        private sealed class StatementVisitor
                : TSqlFragmentVisitor
        {
            public List<TSqlStatement> Statements { get; } =
                new List<TSqlStatement>();

            public override void ExplicitVisit(
                SelectStatement node)
            {
                Statements.Add(node);
            }

            public override void ExplicitVisit(
                InsertStatement node)
            {
                Statements.Add(node);
            }

            public override void ExplicitVisit(
                UpdateStatement node)
            {
                Statements.Add(node);
            }

            public override void ExplicitVisit(
                DeleteStatement node)
            {
                Statements.Add(node);
            }

            public override void ExplicitVisit(
                MergeStatement node)
            {
                Statements.Add(node);
            }
        }
    }
}
