/*
 * Intercepts editor commands for one text view to add SQL editing helpers. Attach inserts the
 * filter into the view's command chain and keeps the next target. Exec inspects each command, may
 * handle it itself and return S_OK, and otherwise passes it on. The helpers work through the DTE
 * active document's TextSelection, so they act on the focused document rather than on _textView,
 * and they fire only when that document's name ends in .sql. A completion handler set later takes
 * the Up, Down, Tab, Return and Cancel commands while its list is open.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using EnvDTE;
using selreLor.DangerousQuery;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

namespace selreLor.Editor
{
    internal sealed class SqlEditorCommandFilter : IOleCommandTarget
    {
        private readonly DTE _dte;
        private readonly IVsTextView _textView;
        /// <summary>
        /// Set by Attach. Until then QueryStatus reports S_OK and Exec returns
        /// OLECMDERR_E_NOTSUPPORTED.
        /// </summary>
        private IOleCommandTarget _nextTarget;
        /// <summary>
        /// Optional. It is assigned through SetCompletionHandler and consulted only while its
        /// IsOpen is true.
        /// </summary>
        private Autocomplete.ISqlCompletionHandler _completionHandler;

        public SqlEditorCommandFilter(DTE dte, IVsTextView textView)
        {
            _dte = dte;
            _textView = textView;
        }

        public bool Attach()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // AddCommandFilter returns an HRESULT, and any non-negative value counts as success.
            // The returned next target receives every command this filter does not consume.
            return _textView.AddCommandFilter(this, out _nextTarget) >= 0;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Status queries are not altered; they go straight to the next target.
            return _nextTarget?.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText) ?? VSConstants.S_OK;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // This confirmation step runs before any other handling. It applies only when the
            // setting is on, the command matches this group GUID with ID 1, and the document is
            // SQL. If the user declines, S_OK is returned, so the command counts as handled and
            // never reaches the next target.
            if (Settings.SettingsService.Current.ConfirmDangerousQueries &&
                pguidCmdGroup == new Guid("52692960-56BC-4989-B5D3-94C47A513E8D") &&
                nCmdID == 1)
            {
                if (IsSqlDocument())
                {
                    // With a non-empty selection only the selected text is analyzed. With a bare
                    // caret the starts equal the ends, so the whole buffer is read from (0,0) to
                    // the last line and index.
                    _textView.GetSelection(out int startLine, out int startIndex, out int endLine, out int endIndex);
                    string sql = null;

                    if (startLine != endLine || startIndex != endIndex)
                        _textView.GetSelectedText(out sql);
                    else
                    {
                        _textView.GetBuffer(out IVsTextLines buffer);
                        if (buffer != null)
                        {
                            buffer.GetLastLineIndex(out int lastLine, out int lastIndex);
                            buffer.GetLineText(0, 0, lastLine, lastIndex, out sql);
                        }
                    }

                    // Empty or whitespace text is not analyzed, and the command proceeds
                    // unchecked.
                    if (!string.IsNullOrWhiteSpace(sql))
                    {
                        var result = DangerousQueryAnalyzer.Analyze(sql);
                        if (result.IsDangerous)
                        {
                            // No is the default button, so confirming the dialog with Enter
                            // cancels the command.
                            var answer = MessageBox.Show(
                                result.StatementType + " statement may affect all rows.\n\n" +
                                result.Reason + "\n\n" +
                                "Do you want to execute this query anyway?",
                                "selreLor - Dangerous Query",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning,
                                MessageBoxResult.No);

                            if (answer != MessageBoxResult.Yes)
                                return VSConstants.S_OK;
                        }
                    }
                }
            }

            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                // Navigation keys go to the open completion list first. Each key is consumed only
                // when the handler's method returns true; otherwise it falls through to the checks
                // below.
                if (_completionHandler != null && _completionHandler.IsOpen)
                {
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.UP && _completionHandler.MoveUp())
                        return VSConstants.S_OK;
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.DOWN && _completionHandler.MoveDown())
                        return VSConstants.S_OK;
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB && _completionHandler.Commit())
                        return VSConstants.S_OK;
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN && _completionHandler.Commit())
                        return VSConstants.S_OK;
                    if (nCmdID == (uint)VSConstants.VSStd2KCmdID.CANCEL && _completionHandler.Cancel())
                        return VSConstants.S_OK;
                }

                // For Return on a block comment line, the next target runs the newline first and
                // "* " is then added at the new caret, so the prefix lands on the new line. The
                // next target's result is returned unchanged.
                if (pguidCmdGroup == VSConstants.VSStd2K &&
                    nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN &&
                    IsSqlDocument() &&
                    IsCommentContinuationLine())
                {
                    int returnResult = _nextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                    InsertCommentPrefix();
                    return returnResult;
                }

                // Each helper returns true when it inserted text itself. In that case the typed
                // character is not passed on, and the helper's text stands in for it.
                if (nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR && IsSqlDocument())
                {
                    // GetTypedChar yields '\0' when pvaIn holds no readable character, and '\0'
                    // matches none of the cases below.
                    char typedChar = GetTypedChar(pvaIn);

                    if (typedChar == '(' && InsertPair("()", 1))
                        return VSConstants.S_OK;

                    if (typedChar == '\'' && HandleSingleQuote())
                        return VSConstants.S_OK;

                    if (typedChar == ',' && InsertText(", "))
                        return VSConstants.S_OK;

                    if (typedChar == '=' && HandleEquals())
                        return VSConstants.S_OK;

                    if (typedChar == '-' && TryExpandDoubleDash())
                        return VSConstants.S_OK;

                    if (typedChar == '*' && TryExpandBlockComment())
                        return VSConstants.S_OK;
                }

                // Tab reaches here only when no open completion list consumed it. It then tries to
                // append an alias for the table name before the caret.
                if (nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB)
                {
                    if (IsSqlDocument() && TryExpandTableReference())
                        return VSConstants.S_OK;
                }
            }

            // Anything not consumed is forwarded. Without a next target the command is reported as
            // not supported.
            return _nextTarget?.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) ?? (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>
        /// Checks the DTE active document, not this filter's view, and only by a case-insensitive
        /// .sql ending on the file name.
        /// </summary>
        private bool IsSqlDocument()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Document doc = _dte?.ActiveDocument;
            return doc != null && doc.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inserts text, places the caret after it, then moves back moveLeft characters. Example:
        /// "()" with moveLeft 1 leaves the caret between the parentheses.
        /// </summary>
        private bool InsertPair(string text, int moveLeft)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            // The point is saved before inserting. The caret then returns to it and steps right by
            // the text length, so it ends just after the new text instead of leaving the new text
            // selected.
            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            selection.Insert(text, (int)vsInsertFlags.vsInsertFlagsContainNewText);
            selection.MoveToPoint(cursor);
            selection.CharRight(false, text.Length);

            if (moveLeft > 0)
                selection.CharLeft(false, moveLeft);

            return true;
        }

        /// <summary>
        /// Uses the same insert-and-advance steps as InsertPair without stepping back. It serves ",
        /// ", "= ", " = " and "- ", and it returns true whenever a selection exists.
        /// </summary>
        private bool InsertText(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            selection.Insert(text, (int)vsInsertFlags.vsInsertFlagsContainNewText);
            selection.MoveToPoint(cursor);
            selection.CharRight(false, text.Length);

            return true;
        }

        private bool TryExpandDoubleDash()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint end = selection.ActivePoint.CreateEditPoint();
            // At the start of the document there is no previous character, so the '-' is left to
            // the editor.
            if (end.AbsoluteCharOffset <= 1)
                return false;

            EditPoint start = end.CreateEditPoint();
            start.CharLeft(1);
            string previousChar = start.GetText(end);

            // Only a second dash expands: the typed '-' becomes "- ", so typing "-" then "-" gives
            // "-- ".
            if (previousChar != "-")
                return false;

            return InsertText("- ");
        }

        private bool TryExpandBlockComment()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint end = selection.ActivePoint.CreateEditPoint();
            if (end.AbsoluteCharOffset <= 1)
                return false;

            EditPoint start = end.CreateEditPoint();
            start.CharLeft(1);
            string previousChar = start.GetText(end);

            // Only a '*' typed after '/' builds the block template; any other '*' passes through.
            if (previousChar != "/")
                return false;

            // "*" follows the typed "/", and the block closes two lines down. Moving right 4 from
            // the start covers "*", the line break (one step), "*" and the space, which leaves the
            // caret after "* " on the middle line.
            string template = "*\r\n* \r\n*/";
            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            selection.Insert(template, (int)vsInsertFlags.vsInsertFlagsContainNewText);
            selection.MoveToPoint(cursor);
            selection.CharRight(false, 4);

            return true;
        }

        /// <summary>
        /// Spaces out '='. After '&gt;', '&lt;' or '!', the '=' joins that operator: a space is
        /// first added before the operator when the character ahead of it is not whitespace, and
        /// then "= " is inserted. Otherwise " = " is inserted. Example: "x" then '=' gives "x = ".
        /// </summary>
        private bool HandleEquals()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            string prevChar = string.Empty;
            if (cursor.AbsoluteCharOffset > 1)
            {
                EditPoint prevStart = cursor.CreateEditPoint();
                prevStart.CharLeft(1);
                prevChar = prevStart.GetText(cursor);
            }

            if (prevChar == ">" || prevChar == "<" || prevChar == "!")
            {
                EditPoint beforePrevStart = cursor.CreateEditPoint();
                beforePrevStart.CharLeft(1);

                EditPoint beforePrevEnd = beforePrevStart.CreateEditPoint();
                string charBeforePrev = string.Empty;
                // At offset 1 the operator is the first character in the document, so no space is
                // added before it.
                if (beforePrevStart.AbsoluteCharOffset > 1)
                {
                    beforePrevEnd.CharLeft(1);
                    charBeforePrev = beforePrevEnd.GetText(beforePrevStart);
                }

                if (!string.IsNullOrEmpty(charBeforePrev) && !char.IsWhiteSpace(charBeforePrev[0]))
                {
                    selection.CharLeft(false, 1);
                    selection.Insert(" ", (int)vsInsertFlags.vsInsertFlagsContainNewText);
                    selection.CharRight(false, 1);
                }

                return InsertText("= ");
            }

            return InsertText(" = ");
        }

        /// <summary>
        /// When the next character is already a quote, the caret steps over it instead of
        /// inserting. Typing the closing quote of a pair therefore does not double it. Otherwise a
        /// pair "''" is inserted with the caret inside.
        /// </summary>
        private bool HandleSingleQuote()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            try
            {
                EditPoint nextPoint = cursor.CreateEditPoint();
                if (!nextPoint.AtEndOfDocument)
                {
                    EditPoint nextEnd = nextPoint.CreateEditPoint();
                    nextEnd.CharRight(1);
                    if (nextPoint.GetText(nextEnd) == "'")
                    {
                        selection.CharRight(false, 1);
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when the next character is not a quote, when the caret is at the end of the
            // document, or when reading the next character threw.
            return InsertPair("''", 1);
        }

        private bool IsCommentContinuationLine()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            EditPoint lineStart = selection.ActivePoint.CreateEditPoint();
            lineStart.StartOfLine();
            string linePrefix = lineStart.GetText(cursor);

            if (System.Text.RegularExpressions.Regex.IsMatch(linePrefix, @"^\s*\*/"))
                return false;

            return System.Text.RegularExpressions.Regex.IsMatch(linePrefix, @"^\s*\*");
        }

        private void InsertCommentPrefix()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            TextSelection selection = _dte?.ActiveDocument?.Selection as TextSelection;
            if (selection == null)
                return;

            // CollapseToEnd leaves the caret after "* ".
            selection.Insert("* ", (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
        }

        /// <summary>
        /// The typed character arrives as a native VARIANT, and char, ushort, short and int forms
        /// are accepted. A null pointer, any other type or a marshaling error yields '\0'.
        /// </summary>
        private static char GetTypedChar(IntPtr pvaIn)
        {
            if (pvaIn == IntPtr.Zero)
                return '\0';

            try
            {
                object value = Marshal.GetObjectForNativeVariant(pvaIn);
                if (value is char c)
                    return c;
                if (value is ushort u)
                    return (char)u;
                if (value is short s)
                    return (char)s;
                if (value is int i)
                    return (char)i;
            }
            catch
            {
                // Ignore and treat as not typed char.
            }

            return '\0';
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Removes this filter from the view's command chain.
            _textView?.RemoveCommandFilter(this);
        }

        /// <summary>
        /// Works on the active document's current line up to the caret. SqlCompletionContextParser
        /// must yield a context with a non-blank Prefix whose Clause is not INSERT INTO or UPDATE.
        /// The alias generated from Prefix is then appended as " AS alias (NOLOCK)", with the caret
        /// after it. Any failed check returns false, so Exec forwards the Tab.
        /// </summary>
        internal bool TryExpandTableReference()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            Document doc = _dte?.ActiveDocument;
            if (doc == null)
                return false;

            TextSelection selection = doc.Selection as TextSelection;
            if (selection == null)
                return false;

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            EditPoint start = selection.ActivePoint.CreateEditPoint();
            start.StartOfLine();
            string line = start.GetText(cursor);

            var context = Autocomplete.SqlCompletionContextParser.Parse(line);
            if (context == null)
                return false;

            if (context.Clause == "INSERT INTO" || context.Clause == "UPDATE")
                return false;

            if (string.IsNullOrWhiteSpace(context.Prefix))
                return false;

            string alias = selreLor.Features.SqlAliasGenerator.Generate(context.Prefix);
            if (string.IsNullOrWhiteSpace(alias))
                return false;

            string textToInsert = " AS " + alias + " (NOLOCK)";
            selection.Insert(textToInsert, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
            return true;
        }

        private static string GetLastSqlIdentifier(string tableReference)
        {
            if (string.IsNullOrWhiteSpace(tableReference))
                return null;

            string[] segments = tableReference.Split(new[] { '.' });
            if (segments.Length == 0)
                return null;

            string last = segments[segments.Length - 1].Trim();
            if (last.StartsWith("[") && last.EndsWith("]"))
                last = last.Substring(1, last.Length - 2);

            return last;
        }

        /// <summary>
        /// Called by the manager each time a view is attached; a new handler replaces the old one.
        /// </summary>
        public void SetCompletionHandler(Autocomplete.ISqlCompletionHandler completionHandler)
        {
            _completionHandler = completionHandler;
        }
    }
}
