/*
 * Removes SQL comments from a script before formatting and puts them back into the formatted
 * result. `Preserve` splits the text into lines, extracts block comments first and then line
 * comments, and records each comment's text, kind, original line and the nearest code lines before
 * and after it as anchors. `Restore` takes the formatted SQL with that same `PreservationResult`,
 * then reinserts each comment by looking for its anchor code among whitespace-normalized formatted
 * lines. Comments whose anchors cannot be found are appended at the end instead of being dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace selreLor.Formatting
{
    internal sealed class SqlCommentPreserver
    {
        private const string MarkerPrefix = "__RALMEVEL_COMMENT_";
        private const string MarkerSuffix = "__";

        /// <summary>
        /// `SqlWithoutComments` has the same number of lines as the input, because emptied comment
        /// lines are kept as blank lines.
        /// </summary>
        internal sealed class PreservationResult
        {
            public string SqlWithoutComments { get; set; } = string.Empty;
            public IReadOnlyList<CommentInfo> Comments { get; set; } = Array.Empty<CommentInfo>();
        }

        /// <summary>
        /// The anchor lines are trimmed code text captured while other comments may still be
        /// present on neighbouring lines. `CodeLine` is set only for inline comments.
        /// </summary>
        internal sealed class CommentInfo
        {
            /// <summary>
            /// Index follows capture order, so block comments, captured first, get lower indices
            /// than line comments.
            /// </summary>
            public int Index { get; set; }
            public string OriginalText { get; set; } = string.Empty;
            public CommentKind Kind { get; set; }
            public string PreviousCodeLine { get; set; }
            public string NextCodeLine { get; set; }
            public string CodeLine { get; set; }
            /// <summary>
            /// For a block comment spanning several lines, this is the line where it opened.
            /// </summary>
            public int OriginalLineIndex { get; set; }

            /// <summary>
            /// Index 3, for example, yields "__RALMEVEL_COMMENT_3__".
            /// </summary>
            public string Marker => $"{MarkerPrefix}{Index}{MarkerSuffix}";
        }

        /// <summary>
        /// Kind decides restoration: Inline is appended to an existing line, while FullLine and
        /// Block are inserted as lines of their own.
        /// </summary>
        internal enum CommentKind
        {
            FullLine,
            Inline,
            Block
        }

        public PreservationResult Preserve(string sql)
        {
            // Null becomes an empty string, and whitespace-only input is returned as is with no
            // comments.
            if (string.IsNullOrWhiteSpace(sql))
            {
                return new PreservationResult
                {
                    SqlWithoutComments = sql ?? string.Empty,
                    Comments = Array.Empty<CommentInfo>()
                };
            }

            var comments = new List<CommentInfo>();
            // Output lines are joined with `Environment.NewLine`, so the result's line endings can
            // differ from the input's.
            var lines = NormalizeLineEndings(sql).Split('\n').ToList();

            ProcessBlockComments(lines, comments);
            ProcessLineComments(lines, comments);

            return new PreservationResult
            {
                SqlWithoutComments = string.Join(Environment.NewLine, lines),
                Comments = comments
                    .OrderBy(x => x.OriginalLineIndex)
                    .ThenBy(x => x.Index)
                    .ToList()
            };
        }

        public string Restore(string formattedSql, PreservationResult preservation)
        {
            // With no comments the formatted text is returned untouched, line endings included.
            if (preservation.Comments.Count == 0)
            {
                return formattedSql;
            }

            var lines = NormalizeLineEndings(formattedSql).Split('\n').ToList();

            // Each insertion shifts the lines that later comments search, and those searches
            // always run on the current list.
            foreach (var comment in preservation.Comments)
            {
                switch (comment.Kind)
                {
                    case CommentKind.Inline:
                        RestoreInlineComment(lines, comment);
                        break;

                    case CommentKind.FullLine:
                    case CommentKind.Block:
                        RestoreStandaloneComment(lines, comment);
                        break;
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Handles at most one "--" comment per line: everything from the first unquoted "--" to
        /// the end of the line.
        /// </summary>
        private static void ProcessLineComments(List<string> lines, List<CommentInfo> comments)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var commentIndex = FindSingleLineCommentIndex(line);

                if (commentIndex < 0)
                {
                    continue;
                }

                // Example: "SELECT a -- x" has commentIndex 9, giving the code "SELECT a " and the
                // comment "-- x".
                var codePart = line.Substring(0, commentIndex);
                var commentText = line.Substring(commentIndex);
                var hasCodeBeforeComment = !string.IsNullOrWhiteSpace(codePart);

                var prev = FindPreviousCodeLine(lines, i);
                var next = FindNextCodeLine(lines, i);

                var info = new CommentInfo
                {
                    Index = comments.Count,
                    OriginalText = commentText,
                    Kind = hasCodeBeforeComment ? CommentKind.Inline : CommentKind.FullLine,
                    PreviousCodeLine = prev,
                    NextCodeLine = next,
                    CodeLine = hasCodeBeforeComment ? codePart.Trim() : null,
                    OriginalLineIndex = i
                };
                comments.Add(info);

                if (hasCodeBeforeComment)
                {
                    lines[i] = codePart.TrimEnd();
                }
                else
                {
                    // Blanked rather than removed, so later line indices still match
                    // `OriginalLineIndex`.
                    lines[i] = string.Empty;
                }
            }
        }

        private static void ProcessBlockComments(List<string> lines, List<CommentInfo> comments)
        {
            var inBlock = false;
            var blockStartLine = -1;
            var blockBuilder = new StringBuilder();

            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                var pos = 0;

                while (pos < line.Length)
                {
                    if (!inBlock)
                    {
                        var startIndex = FindBlockCommentStartIndex(line, pos);

                        if (startIndex < 0)
                        {
                            break;
                        }

                        var endIndex = line.IndexOf("*/", startIndex + 2, StringComparison.Ordinal);

                        if (endIndex >= 0)
                        {
                            var before = line.Substring(0, startIndex);
                            var blockText = line.Substring(startIndex, endIndex - startIndex + 2);
                            var after = line.Substring(endIndex + 2);

                            comments.Add(new CommentInfo
                            {
                                Index = comments.Count,
                                OriginalText = blockText,
                                Kind = CommentKind.Block,
                                PreviousCodeLine = FindPreviousCodeLine(lines, lineIndex),
                                NextCodeLine = FindNextCodeLine(lines, lineIndex),
                                OriginalLineIndex = lineIndex
                            });

                            line = before + after;
                            lines[lineIndex] = line;
                            pos = before.Length;
                            continue;
                        }
                        else
                        {
                            // The opener has no close on this line. Code before it stays on the
                            // line; the rest begins the comment text.
                            inBlock = true;
                            blockStartLine = lineIndex;
                            blockBuilder.Clear();
                            blockBuilder.Append(line.Substring(startIndex));

                            lines[lineIndex] = line.Substring(0, startIndex).TrimEnd();
                            break;
                        }
                    }
                    else
                    {
                        var endIndex = line.IndexOf("*/", pos, StringComparison.Ordinal);

                        if (endIndex >= 0)
                        {
                            // Lines are joined with '\n', so `RestoreStandaloneComment` can later
                            // split the text back into lines.
                            blockBuilder.Append('\n');
                            blockBuilder.Append(line.Substring(0, endIndex + 2));

                            var after = line.Substring(endIndex + 2);
                            lines[lineIndex] = after.TrimStart();

                            comments.Add(new CommentInfo
                            {
                                Index = comments.Count,
                                OriginalText = blockBuilder.ToString(),
                                Kind = CommentKind.Block,
                                PreviousCodeLine = FindPreviousCodeLine(lines, blockStartLine),
                                NextCodeLine = FindNextCodeLine(lines, lineIndex),
                                OriginalLineIndex = blockStartLine
                            });

                            inBlock = false;
                            blockStartLine = -1;
                            blockBuilder.Clear();
                            line = lines[lineIndex];
                            pos = 0;
                        }
                        else
                        {
                            // Lines wholly inside the block are added to its text and left empty.
                            blockBuilder.Append('\n');
                            blockBuilder.Append(line);
                            lines[lineIndex] = string.Empty;
                            break;
                        }
                    }
                }
            }

            // A block still open at the end of the input is kept with no next anchor, so it is
            // restored after its previous code line or at the end.
            if (inBlock && blockBuilder.Length > 0)
            {
                comments.Add(new CommentInfo
                {
                    Index = comments.Count,
                    OriginalText = blockBuilder.ToString(),
                    Kind = CommentKind.Block,
                    PreviousCodeLine = FindPreviousCodeLine(lines, blockStartLine),
                    NextCodeLine = null,
                    OriginalLineIndex = blockStartLine
                });
            }
        }

        /// <summary>
        /// Appends the comment to the end of the line holding the code it trailed, else of the
        /// anchor line. With neither it goes on a new last line, so it is never lost.
        /// </summary>
        private static void RestoreInlineComment(List<string> lines, CommentInfo comment)
        {
            var targetLine = FindSimilarLine(lines, comment.CodeLine);

            if (targetLine < 0)
            {
                targetLine = FindBestAnchorLine(lines, comment);
            }

            // The anchor can be the slot after the last line, which holds no line to append to.
            if (targetLine < 0 || targetLine >= lines.Count)
            {
                lines.Add(comment.OriginalText);
                return;
            }

            // Both sides are trimmed at the join, so exactly one space separates code and comment,
            // e.g. "a = 1" and "-- x" give "a = 1 -- x".
            lines[targetLine] = lines[targetLine].TrimEnd() + " " + comment.OriginalText.TrimStart();
        }

        /// <summary>
        /// Inserts the comment's lines above the anchor line, indented like that line. With no
        /// anchor found, they go at the end, indented like the last line.
        /// </summary>
        private static void RestoreStandaloneComment(List<string> lines, CommentInfo comment)
        {
            var targetLine = FindBestAnchorLine(lines, comment);
            var indent = string.Empty;

            if (targetLine >= 0 && targetLine < lines.Count)
            {
                indent = GetLeadingWhitespace(lines[targetLine]);
            }
            else if (lines.Count > 0)
            {
                indent = GetLeadingWhitespace(lines.Last());
            }

            // Each comment line is re-indented to the anchor's indent, and blank lines inside the
            // comment become empty lines.
            var commentLines = NormalizeLineEndings(comment.OriginalText)
                .Split('\n')
                .Select(x => string.IsNullOrWhiteSpace(x)
                    ? string.Empty
                    : indent + x.TrimStart())
                .ToList();

            if (targetLine >= 0)
            {
                // An anchor equal to lines.Count makes `InsertRange` append at the end.
                lines.InsertRange(targetLine, commentLines);
            }
            else
            {
                lines.AddRange(commentLines);
            }
        }

        /// <summary>
        /// Prefers the line matching the comment's next code line, so the comment lands just above
        /// it. Otherwise it uses the line after the matching previous code line; for example, a
        /// match at 4 gives 5. It returns -1 when neither matches.
        /// </summary>
        private static int FindBestAnchorLine(List<string> formattedLines, CommentInfo comment)
        {
            if (!string.IsNullOrWhiteSpace(comment.NextCodeLine))
            {
                var next = FindSimilarLine(formattedLines, comment.NextCodeLine);

                if (next >= 0)
                {
                    return next;
                }
            }

            if (!string.IsNullOrWhiteSpace(comment.PreviousCodeLine))
            {
                var prev = FindSimilarLine(formattedLines, comment.PreviousCodeLine);

                if (prev >= 0)
                {
                    // Capping at Count means a previous line that is the last line yields Count,
                    // which callers treat as "append".
                    return Math.Min(prev + 1, formattedLines.Count);
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first formatted line whose normalized text equals, contains or is contained
        /// in the normalized original, ignoring case; otherwise -1. The first hit wins, even when a
        /// better one follows.
        /// </summary>
        private static int FindSimilarLine(List<string> formattedLines, string originalLine)
        {
            var normalizedOriginal = NormalizeSqlForComparison(originalLine);

            if (normalizedOriginal.Length == 0)
            {
                return -1;
            }

            for (var i = 0; i < formattedLines.Count; i++)
            {
                var normalizedCurrent = NormalizeSqlForComparison(formattedLines[i]);

                if (normalizedCurrent.Length == 0)
                {
                    // Empty lines must be skipped because an empty string is contained in every
                    // original, so they would always match.
                    continue;
                }

                if (string.Equals(normalizedCurrent, normalizedOriginal, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }

                if (normalizedCurrent.AsSpan().Contains(normalizedOriginal.AsSpan(), StringComparison.OrdinalIgnoreCase)
                    || normalizedOriginal.AsSpan().Contains(normalizedCurrent.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the nearest earlier line that is neither blank nor a "--" comment line, trimmed,
        /// or null when there is none.
        /// </summary>
        private static string FindPreviousCodeLine(List<string> lines, int fromIndex)
        {
            for (var i = fromIndex - 1; i >= 0; i--)
            {
                var line = lines[i];

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (line.TrimStart().StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                return line.Trim();
            }

            return null;
        }

        private static string FindNextCodeLine(List<string> lines, int fromIndex)
        {
            for (var i = fromIndex + 1; i < lines.Count; i++)
            {
                var line = lines[i];

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (line.TrimStart().StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                return line.Trim();
            }

            return null;
        }

        /// <summary>
        /// Returns the index of the first "--" outside single or double quotes, or -1. For example,
        /// in "SELECT 'a--b' -- x" the quoted "--" is skipped and 14 is returned.
        /// </summary>
        private static int FindSingleLineCommentIndex(string line)
        {
            var inSingleQuote = false;
            var inDoubleQuote = false;

            // The loop stops one short of the end because each step also reads the following
            // character.
            for (var i = 0; i < line.Length - 1; i++)
            {
                var ch = line[i];
                var next = line[i + 1];

                if (ch == '\'' && !inDoubleQuote)
                {
                    // Inside a quoted string, a doubled quote is an escaped quote and is skipped
                    // as a pair, so 'it''s' stays quoted until its final quote.
                    if (inSingleQuote && next == '\'')
                    {
                        i++;
                        continue;
                    }

                    inSingleQuote = !inSingleQuote;
                    continue;
                }

                if (ch == '"' && !inSingleQuote)
                {
                    if (inDoubleQuote && next == '"')
                    {
                        i++;
                        continue;
                    }

                    inDoubleQuote = !inDoubleQuote;
                    continue;
                }

                if (!inSingleQuote && !inDoubleQuote && ch == '-' && next == '-')
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first "/*" at or after startIndex that is outside quotes and before any "--"
        /// line comment, or -1; a quoted or commented "/*" opens no block comment.
        /// </summary>
        private static int FindBlockCommentStartIndex(string line, int startIndex)
        {
            var inSingleQuote = false;
            var inDoubleQuote = false;

            // The scan always starts at 0, even when startIndex is larger, so that quote state and
            // any earlier "--" are known at startIndex.
            for (var i = 0; i < line.Length - 1; i++)
            {
                var ch = line[i];

                if (ch == '\'' && !inDoubleQuote)
                {
                    inSingleQuote = !inSingleQuote;
                    continue;
                }

                if (ch == '"' && !inSingleQuote)
                {
                    inDoubleQuote = !inDoubleQuote;
                    continue;
                }

                if (inSingleQuote || inDoubleQuote)
                {
                    continue;
                }

                if (ch == '-' && line[i + 1] == '-')
                {
                    return -1;
                }

                if (ch == '/' && line[i + 1] == '*' && i >= startIndex)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Makes lines comparable across formatting. For example, "SELECT a ,  b = 1;" becomes
        /// "SELECT a,b=1".
        /// </summary>
        private static string NormalizeSqlForComparison(string value)
        {
            value = value.Trim();
            value = Regex.Replace(value, @"\s+", " ");
            value = Regex.Replace(value, @"\s*=\s*", "=");
            value = Regex.Replace(value, @"\s*,\s*", ",");
            value = value.TrimEnd(';');

            return value;
        }

        private static string GetLeadingWhitespace(string value)
        {
            var count = value.TakeWhile(char.IsWhiteSpace).Count();
            return value.Substring(0, count);
        }

        private static string NormalizeLineEndings(string value)
        {
            // "\r\n" must be replaced before lone "\r"; in the reverse order, each CRLF would turn
            // into two line breaks.
            return value
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
        }
    }
}
