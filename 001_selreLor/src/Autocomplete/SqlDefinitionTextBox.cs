/*
 * A WPF RichTextBox that shows SQL with syntax colours. Setting Text clears the document and
 * rebuilds it as one paragraph of coloured runs from a single left-to-right scan. Reading Text
 * flattens the document back to plain text. Each brush getter checks whether the Visual Studio
 * tool-window background is dark, so a theme change takes effect on the next set.
 */
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace selreLor.Autocomplete
{
    internal sealed class SqlDefinitionTextBox : RichTextBox
    {
        /// <summary>
        /// Matched case-insensitively, so select and SELECT both get the keyword colour. Words
        /// outside this set use the control's Foreground.
        /// </summary>
        private static readonly HashSet<string> SqlKeywords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ADD", "ALTER", "AND", "AS", "ASC", "BEGIN", "BETWEEN", "BY",
                "CASE", "CAST", "CREATE", "CROSS", "DECLARE", "DELETE", "DESC",
                "DISTINCT", "DROP", "ELSE", "END", "EXEC", "EXECUTE", "EXISTS",
                "FROM", "FULL", "FUNCTION", "GROUP", "HAVING", "IF", "IN",
                "INNER", "INSERT", "INTO", "IS", "JOIN", "LEFT", "LIKE",
                "NOT", "NULL", "ON", "OR", "ORDER", "OUTER", "PROCEDURE",
                "RETURN", "RETURNS", "RIGHT", "SELECT", "SET", "TABLE",
                "THEN", "TOP", "TRIGGER", "UNION", "UNIQUE", "UPDATE",
                "USE", "VALUES", "VIEW", "WHEN", "WHERE", "WHILE", "WITH"
            };

        public SqlDefinitionTextBox()
        {
            // Zero page padding keeps the text flush with the edges, and a NaN line height means
            // automatic, leaving spacing to the paragraph's own LineHeight.
            Document.PagePadding = new System.Windows.Thickness(0);
            Document.LineHeight = double.NaN;
        }

        /// <summary>
        /// RichTextBox has no Text property of its own, so this one is declared here. The getter
        /// trims every trailing CR and LF, including any the SQL itself ended with, so setting and
        /// then reading Text need not give back the same string.
        /// </summary>
        public string Text
        {
            get
            {
                TextRange range = new TextRange(
                    Document.ContentStart,
                    Document.ContentEnd);

                return range.Text.TrimEnd('\r', '\n');
            }

            set
            {
                HighlightSql(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Leaves the document with no blocks; the next Text set creates a fresh paragraph.
        /// </summary>
        public void Clear()
        {
            Document.Blocks.Clear();
        }

        private void HighlightSql(string sql)
        {
            Document.Blocks.Clear();

            // After this step, '\n' is the only line break left, so the line-comment scan in
            // practice stops only there.
            sql = sql.Replace("\r\n", "\n").Replace("\r", "\n");

            // Line height is 1.25 times FontSize, so a size of 16 gives 20.
            Paragraph paragraph = new Paragraph
            {
                Margin = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(0),
                LineHeight = FontSize * 1.25
            };

            Document.Blocks.Add(paragraph);
            int index = 0;

            while (index < sql.Length)
            {
                char current = sql[index];

                if (current == '-' &&
                    index + 1 < sql.Length &&
                    sql[index + 1] == '-')
                {
                    int start = index;
                    index += 2;

                    // The newline is not consumed here; it becomes its own plain run on the next
                    // pass.
                    while (index < sql.Length &&
                           sql[index] != '\r' &&
                           sql[index] != '\n')
                    {
                        index++;
                    }

                    AddRun(paragraph, sql.Substring(start, index - start), GetCommentBrush());
                    continue;
                }

                if (current == '/' &&
                    index + 1 < sql.Length &&
                    sql[index + 1] == '*')
                {
                    int start = index;
                    index += 2;

                    while (index < sql.Length)
                    {
                        if (index + 1 < sql.Length &&
                            sql[index] == '*' &&
                            sql[index + 1] == '/')
                        {
                            index += 2;
                            break;
                        }

                        index++;
                    }

                    AddRun(paragraph, sql.Substring(start, index - start), GetCommentBrush());
                    continue;
                }

                if (current == '\'')
                {
                    int start = index;
                    index++;

                    // Two quotes in a row are an escaped quote and stay inside the string, so
                    // 'it''s' is one run. Without a closing quote, the string runs to the end of
                    // the text.
                    while (index < sql.Length)
                    {
                        if (sql[index] == '\'')
                        {
                            if (index + 1 < sql.Length &&
                                sql[index + 1] == '\'')
                            {
                                index += 2;
                                continue;
                            }

                            index++;
                            break;
                        }

                        index++;
                    }

                    AddRun(paragraph, sql.Substring(start, index - start), GetStringBrush());
                    continue;
                }

                // '@' is also an identifier character, so @@ROWCOUNT is read as one variable run.
                if (current == '@')
                {
                    int start = index;
                    index++;

                    while (index < sql.Length &&
                           IsIdentifierCharacter(sql[index]))
                    {
                        index++;
                    }

                    AddRun(paragraph, sql.Substring(start, index - start), GetVariableBrush());
                    continue;
                }

                // char.IsLetter accepts non-ASCII letters as well. In N'x', the N becomes its own
                // word before the string run.
                if (char.IsLetter(current) || current == '_')
                {
                    int start = index;
                    index++;

                    while (index < sql.Length &&
                           IsIdentifierCharacter(sql[index]))
                    {
                        index++;
                    }

                    string token = sql.Substring(start, index - start);
                    AddRun(paragraph, token, SqlKeywords.Contains(token) ? GetKeywordBrush() : Foreground);
                    continue;
                }

                if (char.IsDigit(current))
                {
                    int start = index;
                    index++;

                    // Any mix of digits and dots is taken, so 3.14 and even 1.2.3 form one number
                    // run. A leading sign or dot is not part of the number.
                    while (index < sql.Length &&
                           (char.IsDigit(sql[index]) || sql[index] == '.'))
                    {
                        index++;
                    }

                    AddRun(paragraph, sql.Substring(start, index - start), GetNumberBrush());
                    continue;
                }

                AddRun(paragraph, current.ToString(), Foreground);
                index++;
            }
        }

        /// <summary>
        /// Only used after a token's first character, so a name starting with '#' splits into a
        /// plain '#' run and a word.
        /// </summary>
        private static bool IsIdentifierCharacter(char value)
        {
            return char.IsLetterOrDigit(value) ||
                   value == '_' ||
                   value == '$' ||
                   value == '#' ||
                   value == '@';
        }

        private static void AddRun(Paragraph paragraph, string text, Brush foreground)
        {
            paragraph.Inlines.Add(new Run(text)
            {
                Foreground = foreground
            });
        }

        /// <summary>
        /// Each brush getter builds a new brush and checks the theme on every call, which happens
        /// once per coloured token.
        /// </summary>
        private static Brush GetKeywordBrush()
        {
            return IsDarkTheme()
                ? new SolidColorBrush(Color.FromRgb(86, 156, 214))
                : new SolidColorBrush(Color.FromRgb(0, 0, 255));
        }

        private static Brush GetStringBrush()
        {
            return IsDarkTheme()
                ? new SolidColorBrush(Color.FromRgb(214, 157, 133))
                : new SolidColorBrush(Color.FromRgb(163, 21, 21));
        }

        private static Brush GetCommentBrush()
        {
            return IsDarkTheme()
                ? new SolidColorBrush(Color.FromRgb(106, 153, 85))
                : new SolidColorBrush(Color.FromRgb(0, 128, 0));
        }

        private static Brush GetVariableBrush()
        {
            return IsDarkTheme()
                ? new SolidColorBrush(Color.FromRgb(156, 220, 254))
                : new SolidColorBrush(Color.FromRgb(43, 145, 175));
        }

        private static Brush GetNumberBrush()
        {
            return IsDarkTheme()
                ? new SolidColorBrush(Color.FromRgb(181, 206, 168))
                : new SolidColorBrush(Color.FromRgb(9, 134, 88));
        }

        /// <summary>
        /// Weights R, G and B by 0.299, 0.587 and 0.114 into a brightness from 0 to 255, and treats
        /// anything below 128 as dark. A background of (30,30,30) gives 30, so dark; white gives
        /// 255, so light.
        /// </summary>
        private static bool IsDarkTheme()
        {
            System.Drawing.Color c =
                VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);

            double brightness = (c.R * 299 + c.G * 587 + c.B * 114) / 1000.0;

            return brightness < 128;
        }
    }
}
