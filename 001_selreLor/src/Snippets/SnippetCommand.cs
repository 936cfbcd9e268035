/*
 * Handles one editor command whose fallback is inserting a tab. Execute tries a fixed sequence of
 * expansions, and the first one that claims the keystroke ends the command. The sequence is:
 * committing autocomplete, expanding a table reference, EXEC procedure calls, INSERT INTO
 * statements (when the feature flag is on), SELECT * or alias.* column lists, and finally a user
 * snippet named by the word before the caret. Expansions that need metadata read the active
 * connection and resolve one-, two- or three-part names, using the current database and the dbo
 * schema for missing parts. Each replaces text by selecting leftwards, inserting, returning to the
 * insert start and stepping right a counted number of characters.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using selreLor.Diagnostics;
using selreLor.Editor;
using selreLor.Metadata;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Snippets
{
    internal sealed class SnippetCommand
    {
        /// <summary>
        /// CommandSet and CommandId together form the CommandID under which the constructor
        /// registers Execute.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");
        public const int CommandId = 0x0101;

        /// <summary>
        /// Used for service lookups and as the owner of the warning message boxes.
        /// </summary>
        private readonly AsyncPackage _package;

        /// <summary>
        /// These are the Win32 virtual-key code for Escape and the keybd_event flag that marks a
        /// key release. They are used to send one Escape press and release before a snippet is
        /// inserted.
        /// </summary>
        private const byte VK_ESCAPE = 0x1B;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Private, so instances come only from InitializeAsync. The registered OleMenuCommand
        /// holds Execute as a delegate, which keeps this instance reachable.
        /// </summary>
        private SnippetCommand(
            AsyncPackage package,
            IMenuCommandService commandService)
        {
            _package = package;

            var commandID = new CommandID(CommandSet, CommandId);

            var menuItem = new OleMenuCommand(
                Execute,
                commandID);

            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Switches to the main thread before querying the menu command service. If the service
        /// cannot be obtained, no command is registered and nothing is reported.
        /// </summary>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is IMenuCommandService service)
            {
                _ = new SnippetCommand(package, service);
            }
        }

        /// <summary>
        /// Each step below returns as soon as it handles the keystroke. Reordering the steps
        /// therefore changes which expansion wins when several patterns could apply to the same
        /// line.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Committing a pending autocomplete suggestion takes priority over every text-based
            // expansion. Current is checked for null before each call.
            if (SqlEditorFilterManager.Current != null &&
                SqlEditorFilterManager.Current.TryCommitAutocomplete())
            {
                return;
            }

            if (SqlEditorFilterManager.Current != null &&
                SqlEditorFilterManager.Current.TryExpandTableReference())
            {
                return;
            }

            var dte = await _package.GetServiceAsync(typeof(DTE)) as DTE;

            // Without an active document or a text selection, the keystroke is dropped without
            // inserting a tab.
            if (dte?.ActiveDocument == null)
                return;

            if (!(dte.ActiveDocument.Selection is TextSelection selection))
                return;

            // beforeCursor is the text from the start of the caret's line up to the caret. For
            // example, with 'SELECT t.*' typed and the caret at its end, it is exactly 'SELECT
            // t.*'.
            var cursor = selection.ActivePoint.CreateEditPoint();
            var start = selection.ActivePoint.CreateEditPoint();
            start.StartOfLine();

            var beforeCursor = start.GetText(cursor);

            // EXEC runs before INSERT and SELECT *. Each Try method returns true both on success
            // and after showing an error, so a matched pattern never falls through to a tab.
            if (await TryExpandStoredProcedureExecAsync(beforeCursor, selection))
                return;

            if (Features.FeatureFlags.EnableInsertExpansion &&
                await TryExpandInsertAsync(beforeCursor, selection))
            {
                return;
            }

            // The alias capture allows only plain identifier characters. "[t].*" still expands,
            // but with a null alias. Spaces typed after the star are stepped over first, so the
            // replacement starts at the star.
            if (beforeCursor.TrimEnd().EndsWith("*"))
            {
                string targetAlias = null;

                // The pattern is tested on the trimmed text. For 'SELECT o.*' the optional group
                // captures 'o'; for a bare '*' no alias is captured.
                var match = Regex.Match(
                    beforeCursor.TrimEnd(),
                    @"(?:(?<alias>[A-Za-z_][A-Za-z0-9_]*)\.)?\*$");

                if (match.Success && match.Groups["alias"].Success)
                {
                    targetAlias = match.Groups["alias"].Value;
                }

                // For example, 'SELECT *  ' is 10 characters and 8 once trimmed, so the caret
                // moves left 2 without selecting and ends just after the star.
                var trailingSpaces = beforeCursor.Length - beforeCursor.TrimEnd().Length;

                if (trailingSpaces > 0)
                {
                    selection.CharLeft(false, trailingSpaces);
                }

                // ExpandSelectStarAsync selects leftwards from the caret, which is why the spaces
                // must be skipped first.
                await ExpandSelectStarAsync(dte, selection, targetAlias);
                return;
            }

            // Walks left from the caret over letters, digits and underscores to find the shortcut
            // word. For 'SELECT ssf', pos stops at 7 because index 6 is a space, so the shortcut
            // is 'ssf'.
            var end = beforeCursor.Length;
            var pos = end;

            while (pos > 0)
            {
                char ch = beforeCursor[pos - 1];

                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    break;

                pos--;
            }

            // If there is no word character directly before the caret, as after a space or on an
            // empty line, a plain tab is inserted.
            if (pos == end)
            {
                ExecuteNormalTab(dte);
                return;
            }

            var shortcut = beforeCursor.Substring(pos, end - pos);

            if (SqlSnippetService.TryGetSnippet(shortcut, out var snippet))
            {
                try
                {
                    // Sends an Escape press and release through keybd_event before editing. Any
                    // exception from the call is ignored so the insertion still happens.
                    keybd_event(VK_ESCAPE, 0, 0, UIntPtr.Zero);
                    keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                }
                catch
                {
                }

                // Selecting the shortcut leftwards makes the following Insert replace it.
                selection.CharLeft(true, shortcut.Length);

                // The insert start is captured before inserting. After the insert the caret
                // returns there and steps right by a character count; the counts below turn CRLF
                // into LF first, so each line break counts as one step.
                var insertStart = selection.TopPoint.CreateEditPoint();
                selection.Insert(snippet.Text, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
                selection.MoveToPoint(insertStart);

                // With a marked position, the caret moves right by the length of the text before
                // the marker. For text 'SELECT  FROM t' with CursorPosition 7, it lands between
                // the two spaces.
                if (snippet.CursorPosition.HasValue)
                {
                    var normalized = snippet.Text
                        .Substring(0, snippet.CursorPosition.Value)
                        .Replace("\r\n", "\n");

                    selection.CharRight(false, normalized.Length);
                }
                else
                {
                    // Otherwise the caret goes to the snippet's end, and only a negative
                    // CursorOffset moves it back. For 'IN () ' (6 characters) with offset -2, it
                    // ends at position 4, inside the parentheses.
                    var normalized = snippet.Text.Replace("\r\n", "\n");
                    selection.CharRight(false, normalized.Length);

                    if (snippet.CursorOffset < 0)
                    {
                        selection.CharLeft(false, Math.Abs(snippet.CursorOffset));
                    }
                }

                return;
            }

            ExecuteNormalTab(dte);
        }

        /// <summary>
        /// Fallback that inserts a tab through the Edit.InsertTab command. It must run on the UI
        /// thread.
        /// </summary>
        private static void ExecuteNormalTab(DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteNormalTab));
            dte.ExecuteCommand("Edit.InsertTab", "");
        }

        /// <summary>
        /// Reads the whole document and the caret's offset into it, asks SelectStarExpander for the
        /// column text, and replaces the star (and its alias, if any) before the caret with that
        /// text.
        /// </summary>
        private async Task ExpandSelectStarAsync(DTE dte, TextSelection selection, string targetAlias)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (!(dte.ActiveDocument is Document document))
                return;

            if (!(document.Object("TextDocument") is TextDocument textDocument))
                return;

            var startPoint = textDocument.StartPoint.CreateEditPoint();
            var endPoint = textDocument.EndPoint.CreateEditPoint();

            var fullText = startPoint.GetText(endPoint);

            var cursorPoint = selection.ActivePoint.CreateEditPoint();
            var docStartForCursor = textDocument.StartPoint.CreateEditPoint();
            // The offset is measured on the same GetText output as fullText, so the offset and the
            // full text line up.
            var cursorOffset = docStartForCursor.GetText(cursorPoint).Length;

            try
            {
                var columns = await SelectStarExpander.ExpandAsync(fullText, cursorOffset, targetAlias);

                // Returns to the main thread before touching the selection, whichever thread the
                // expander completed on.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // Without an alias this replaces '*' (1 character); with an alias it replaces the
                // alias plus '.' and '*'. For alias 't', that is 3 characters: 't.*'.
                var replaceLength = string.IsNullOrWhiteSpace(targetAlias)
                    ? 1
                    : targetAlias.Length + 2;

                selection.CharLeft(true, replaceLength);

                var insertStart = selection.TopPoint.CreateEditPoint();
                selection.Insert(columns, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
                selection.MoveToPoint(insertStart);

                var normalized = columns.Replace("\r\n", "\n");
                selection.CharRight(false, normalized.Length);
            }
            catch (Exception ex)
            {
                // The error is logged and shown in a warning. If the expander itself threw, the
                // typed text is left as it was.
                GardeRia.Error(ex, nameof(selreLor) + "." + nameof(Snippets) + "." + nameof(SnippetCommand) + "." + nameof(ExpandSelectStarAsync));
                VsShellUtilities.ShowMessageBox(
                    _package,
                    ex.Message,
                    "selreLor",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        private async Task<bool> TryExpandStoredProcedureExecAsync(
            string beforeCursor,
            TextSelection selection)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // A line that is empty or only whitespace cannot hold an EXEC call, so the next step
            // runs instead.
            if (string.IsNullOrWhiteSpace(beforeCursor))
                return false;

            var trimmed = beforeCursor.TrimEnd();

            // The call must end the trimmed line: EXEC or EXECUTE, whitespace, then a name of one
            // to three dot-separated parts made of word characters, brackets, '$' or '#'. 'exec
            // [dbo].[GetOrders]' matches, but 'EXEC dbo.GetOrders @a' does not, because of the
            // argument after the name.
            var match = Regex.Match(
                trimmed,
                @"^.*?\b(?<keyword>EXEC(?:UTE)?)\s+(?<name>[\[\]\w$#]+(?:\.[\[\]\w$#]+){0,2})$",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return false;

            try
            {
                var writtenName = match.Groups["name"].Value;

                // Brackets are dropped before splitting, so '[Sales].[dbo].[p]' gives three parts:
                // database, schema and procedure.
                var parts = writtenName
                    .Replace("[", "")
                    .Replace("]", "")
                    .Split('.');

                var connection = SsmsConnectionService.GetActiveConnection();

                if (connection == null)
                {
                    ShowExecExpandError("Aktif SQL bağlantısı alınamadı.");
                    return true;
                }

                string databaseName;
                string schemaName;
                string procedureName;

                // Two parts are read as schema and procedure in the connection's database. One
                // part uses the dbo schema, so 'GetOrders' becomes dbo.GetOrders in the current
                // database.
                if (parts.Length == 3)
                {
                    databaseName = parts[0];
                    schemaName = parts[1];
                    procedureName = parts[2];
                }
                else if (parts.Length == 2)
                {
                    databaseName = connection.DatabaseName;
                    schemaName = parts[0];
                    procedureName = parts[1];
                }
                else
                {
                    databaseName = connection.DatabaseName;
                    schemaName = "dbo";
                    procedureName = parts[0];
                }

                var obj = await SqlObjectDefinitionService.GetDefinitionAsync(
                    connection,
                    databaseName,
                    schemaName,
                    procedureName);

                // A missing object still consumes the keystroke. The warning shows the resolved
                // database, schema and procedure.
                if (obj == null)
                {
                    ShowExecExpandError(
                        "Stored Procedure bulunamadı.\r\n\r\n" +
                        "Database: " + databaseName + "\r\n" +
                        "Schema: " + schemaName + "\r\n" +
                        "Procedure: " + procedureName);

                    return true;
                }

                // 'P' is SQL Server's type code for a SQL stored procedure. Any other type, or a
                // null type, is rejected with a message.
                if (!string.Equals(
                    obj.ObjectType?.Trim(),
                    "P",
                    StringComparison.OrdinalIgnoreCase))
                {
                    ShowExecExpandError(writtenName + " bir Stored Procedure değil.");
                    return true;
                }

                // The name is passed as the user wrote it, so brackets and omitted parts appear as
                // typed in the generated EXEC.
                var expanded = StoredProcedureExecBuilder.Build(obj, writtenName);

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // Replacement starts at the EXEC keyword of the call, so text typed before it on
                // the line is kept. The length runs to the end of the untrimmed text, which
                // includes trailing spaces.
                var execIndex = match.Groups["keyword"].Index;

                // For example, for '  exec p1 ' the keyword index is 2 and the text is 10
                // characters long, so 8 characters ('exec p1 ') are replaced.
                var replaceLength = beforeCursor.Length - execIndex;

                selection.CharLeft(true, replaceLength);

                var insertStart = selection.TopPoint.CreateEditPoint();
                selection.Insert(expanded, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
                selection.MoveToPoint(insertStart);

                var normalized = expanded.Replace("\r\n", "\n");
                selection.CharRight(false, normalized.Length);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure after the match is logged and shown with the full exception text.
                // True is still returned, so no tab is added.
                GardeRia.Error(ex, nameof(selreLor) + "." + nameof(Snippets) + "." + nameof(SnippetCommand) + "." + nameof(TryExpandStoredProcedureExecAsync));
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                ShowExecExpandError(ex.ToString());
                return true;
            }
        }

        /// <summary>
        /// Follows the same flow as the EXEC expansion, but for 'INSERT INTO name' with an optional
        /// empty '()' at the end. InsertStatementExpander builds the text, and a '|' in it marks
        /// where the caret should end.
        /// </summary>
        private async Task<bool> TryExpandInsertAsync(string beforeCursor, TextSelection selection)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (string.IsNullOrWhiteSpace(beforeCursor))
                return false;

            var trimmed = beforeCursor.TrimEnd();
            // 'insert into dbo.Orders ()' matches. Anything inside or after the parentheses, such
            // as a column list, prevents a match.
            var match = Regex.Match(
                trimmed,
                @"^.*?\b(?<keyword>INSERT)\s+INTO\s+(?<name>[\[\]\w$#]+(?:\.[\[\]\w$#]+){0,2})\s*(?:\(\s*\))?$",
                RegexOptions.IgnoreCase);

            if (!match.Success)
                return false;

            try
            {
                var writtenName = match.Groups["name"].Value;
                var parts = writtenName
                    .Replace("[", "")
                    .Replace("]", "")
                    .Split('.');

                var connection = SsmsConnectionService.GetActiveConnection();
                if (connection == null)
                {
                    ShowInsertExpandError("Aktif SQL bağlantısı alınamadı.");
                    return true;
                }

                string databaseName;
                string schemaName;
                string tableName;

                if (parts.Length == 3)
                {
                    databaseName = parts[0];
                    schemaName = parts[1];
                    tableName = parts[2];
                }
                else if (parts.Length == 2)
                {
                    databaseName = connection.DatabaseName;
                    schemaName = parts[0];
                    tableName = parts[1];
                }
                else
                {
                    databaseName = connection.DatabaseName;
                    schemaName = "dbo";
                    tableName = parts[0];
                }

                var expanded = await InsertStatementExpander.ExpandAsync(
                    connection,
                    databaseName,
                    schemaName,
                    tableName,
                    writtenName);

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                var insertIndex = match.Groups["keyword"].Index;
                var replaceLength = beforeCursor.Length - insertIndex;

                // Runs while the caret is still where the user typed, because it deletes an empty
                // '() VALUES ();' tail that starts at the caret. The backward selection afterwards
                // then covers only the typed statement.
                RemoveInsertTemplateTail(selection);

                selection.CharLeft(true, replaceLength);

                var insertStart = selection.TopPoint.CreateEditPoint();
                selection.Insert(expanded, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
                selection.MoveToPoint(insertStart);

                // The caret steps over the text before '|', selects the single marker character
                // and deletes it. For 'A\r\nB|C' the prefix counts 3 steps. Without a marker, the
                // caret stays at the start of the inserted statement.
                var markerIndex = expanded.IndexOf('|');
                if (markerIndex >= 0)
                {
                    var normalized = expanded.Substring(0, markerIndex).Replace("\r\n", "\n");
                    selection.CharRight(false, normalized.Length);
                    selection.CharRight(true, 1);
                    selection.Delete(1);
                }

                return true;
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, nameof(selreLor) + "." + nameof(Snippets) + "." + nameof(SnippetCommand) + "." + nameof(TryExpandInsertAsync));
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Unlike the EXEC path, only the exception message is shown here.
                ShowInsertExpandError(ex.Message);
                return true;
            }
        }

        private void ShowExecExpandError(string message)
        {
            // Both message helpers require the UI thread, and every caller switches to it before
            // calling them.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowExecExpandError));

            VsShellUtilities.ShowMessageBox(
                _package,
                message,
                "selreLor - EXEC Expand",
                OLEMSGICON.OLEMSGICON_WARNING,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        private void ShowInsertExpandError(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInsertExpandError));

            VsShellUtilities.ShowMessageBox(
                _package,
                message,
                "selreLor - INSERT Expand",
                OLEMSGICON.OLEMSGICON_WARNING,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// Looks at up to three lines below the caret and deletes an empty-template tail that
        /// starts right at the caret: '()', an optional line break, then 'VALUES ();'.
        /// </summary>
        private static void RemoveInsertTemplateTail(TextSelection selection)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RemoveInsertTemplateTail));

            var current = selection.ActivePoint.CreateEditPoint();
            var probe = current.CreateEditPoint();

            for (var line = 0; line < 3; line++)
            {
                try
                {
                    // If LineDown throws, the probe is moved to the end of the document and the
                    // scan stops.
                    probe.LineDown(1);
                }
                catch
                {
                    probe.EndOfDocument();
                    break;
                }
            }

            var text = current.GetText(probe);
            if (string.IsNullOrEmpty(text))
                return;

            // Anchored at the caret: only whitespace may come before '(', at most one line break
            // may separate ')' from VALUES, and the final ';' is optional.
            var tailMatch = Regex.Match(
                text,
                @"^\s*\(\s*\)\s*(?:\r?\n\s*)?VALUES\s*\(\s*\)\s*;?",
                RegexOptions.IgnoreCase);

            if (!tailMatch.Success)
                return;

            var end = current.CreateEditPoint();
            // The length counts CRLF as one step, to match CharRight. '()\r\nVALUES ();' is 14
            // characters and is removed in 13 steps.
            var removeLength = tailMatch.Value.Replace("\r\n", "\n").Length;
            end.CharRight(removeLength);
            current.Delete(end);
        }
    }
}
