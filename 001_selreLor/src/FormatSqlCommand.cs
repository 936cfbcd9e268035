/*
 * Adds a Visual Studio menu command that reformats the selected T-SQL in the active editor.
 * InitializeAsync registers the command on the main thread. Execute checks the selection, records
 * its indent, runs FormatSql, puts the indent back and replaces the selection with the result.
 * FormatSql takes out the comments, parses the SQL with ScriptDom and regenerates it with
 * uppercase keywords and clause line breaks. It then pulls JOIN targets and ON conditions onto one
 * line, restores the comments and reapplies the first line's indent. Failures are logged and shown
 * in a message box, and the editor text is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Text.RegularExpressions;
using selreLor.Diagnostics;
using selreLor.Formatting;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor
{
    internal sealed class FormatSqlCommand
    {
        /// <summary>
        /// Together with CommandId, this GUID forms the CommandID that Execute is bound to in the
        /// constructor.
        /// </summary>
        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        public const int CommandId = 0x100;

        private readonly AsyncPackage package;

        /// <summary>
        /// Nothing stores the new instance; it stays alive because the registered MenuCommand holds
        /// the Execute delegate, and that delegate references this object.
        /// </summary>
        private FormatSqlCommand(
            AsyncPackage package,
            IMenuCommandService commandService)
        {
            this.package = package;

            var commandId =
                new CommandID(CommandSet, CommandId);

            var menuCommand =
                new MenuCommand(Execute, commandId);

            commandService.AddCommand(menuCommand);
        }

        public static async System.Threading.Tasks.Task InitializeAsync(
            AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync();

            // If the service is not available, the command is never registered and Execute can
            // never run.
            var commandService =
                await package.GetServiceAsync(
                    typeof(IMenuCommandService))
                    as IMenuCommandService;

            if (commandService != null)
            {
                new FormatSqlCommand(
                    package,
                    commandService);
            }
        }

        /// <summary>
        /// Every early exit shows a message and leaves the editor text untouched. Only the
        /// formatting steps inside the try block can change the selection.
        /// </summary>
        private async void Execute(
            object sender,
            EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync();

            var dte =
                await package.GetServiceAsync(
                    typeof(EnvDTE.DTE))
                    as EnvDTE.DTE;

            if (dte?.ActiveDocument == null)
            {
                ShowMessage(
                    "Aktif bir SQL editörü bulunamadı.");

                return;
            }

            // The cast yields null when the active document's selection is not a text selection,
            // for example in a non-text document.
            var textSelection =
                dte.ActiveDocument.Selection
                    as EnvDTE.TextSelection;

            if (textSelection == null)
            {
                ShowMessage(
                    "Aktif editörden metin alınamadı.");

                return;
            }

            var selectedText =
                textSelection.Text;

            // An empty or whitespace-only selection is rejected before parsing.
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                ShowMessage(
                    "Önce formatlamak istediğin SQL kodunu seç.");

                return;
            }

            try
            {
                // This must be read before Insert, because it looks at the editor text in front of
                // the selection's top point.
                var selectionBaseIndent =
                    GetSelectionBaseIndent(
                        textSelection,
                        selectedText);
                // Tells ApplySelectionBaseIndent whether the first line carried its own indent,
                // which FormatSql then applies; if not, the editor text before the selection
                // already provides it.
                var selectionContainsIndent =
                    Regex.IsMatch(
                        selectedText,
                        @"^[ \t]+");

                var formattedSql =
                    FormatSql(selectedText);

                // When the selection carries its own indent, FormatSql has already applied it to
                // every line. Otherwise the editor indent before the selection is added here to
                // lines after the first.
                formattedSql =
                    ApplySelectionBaseIndent(
                        formattedSql,
                        selectionBaseIndent,
                        selectionContainsIndent);

                // Insert replaces the selected text. With vsInsertFlagsContainNewText, the
                // selection afterwards covers the inserted SQL.
                textSelection.Insert(
                    formattedSql,
                    (int)EnvDTE.vsInsertFlags.vsInsertFlagsContainNewText);
            }
            catch (Exception ex)
            {
                // For parse failures, ex.Message carries the first error's line and column from
                // FormatSql.
                GardeRia.Error(ex, "selreLor.FormatSqlCommand.Execute");

                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Worked examples: a selection "    SELECT 1" returns "    " straight from the text. A
        /// selection starting after a line's leading "\t" returns "\t" from the editor. A selection
        /// starting after "x = " returns empty.
        /// </summary>
        private static string GetSelectionBaseIndent(
            EnvDTE.TextSelection selection,
            string sql)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var selectedTextMatch =
                Regex.Match(
                    sql,
                    @"^[ \t]+");

            if (selectedTextMatch.Success)
            {
                return selectedTextMatch.Value;
            }

            // Both points start at the selection's top; only lineStart is moved to column 1, so
            // the text between them is what precedes the selection on its first line.
            var selectionStart =
                selection.TopPoint.CreateEditPoint();

            var lineStart =
                selection.TopPoint.CreateEditPoint();

            lineStart.StartOfLine();

            var textBeforeSelection =
                lineStart.GetText(selectionStart);

            // The text before the selection counts only if it is entirely spaces and tabs. A
            // selection starting at column 1 gives empty text, which fails the "+" and yields an
            // empty indent.
            if (Regex.IsMatch(
                    textBeforeSelection,
                    @"^[ \t]+$"))
            {
                return textBeforeSelection;
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefixes every non-blank line but line 0 with indent, whose indent already sits in the
        /// editor before the selection. A selection with its own indent is returned as it is,
        /// because FormatSql already indented every line. Output uses Environment.NewLine.
        /// </summary>
        private static string ApplySelectionBaseIndent(
            string sql,
            string indent,
            bool selectionContainsIndent)
        {
            if (string.IsNullOrEmpty(sql)
                || string.IsNullOrEmpty(indent)
                || selectionContainsIndent)
            {
                return sql;
            }

            var lines = Regex.Split(
                sql,
                @"\r?\n");

            // Example: with indent "\t", "SELECT a\r\nFROM t" becomes "SELECT a\r\n\tFROM t",
            // because the first line already sits after the editor's existing indent.
            for (var index = 0;
                 index < lines.Length;
                 index++)
            {
                if (string.IsNullOrWhiteSpace(lines[index]))
                    continue;

                if (index == 0)
                {
                    continue;
                }

                lines[index] =
                    indent + lines[index];
            }

            return string.Join(
                Environment.NewLine,
                lines);
        }

        /// <summary>
        /// The generator rebuilds text from the parse tree, so comments are set aside before
        /// parsing and put back only after the regex rewrites. Those rewrites therefore never see
        /// comment text.
        /// </summary>
        private static string FormatSql(string sql)
        {
            // The indent comes from the original text, before comment removal and regeneration
            // discard the leading whitespace.
            var baseIndent =
                GetBaseIndent(sql);

            var commentPreserver =
                new SqlCommentPreserver();

            var preservationResult =
                commentPreserver.Preserve(sql);

            // With quoted identifiers on, double-quoted text such as "Name" is parsed as an
            // identifier, not a string literal.
            var parser =
                new TSql160Parser(
                    initialQuotedIdentifiers: true);

            IList<ParseError> parseErrors;

            TSqlFragment fragment;

            using (var reader =
                new StringReader(
                    preservationResult.SqlWithoutComments))
            {
                fragment =
                    parser.Parse(
                        reader,
                        out parseErrors);
            }

            // Only the first parse error is reported. Throwing here aborts formatting, and Execute
            // catches the exception and shows it without touching the editor.
            if (parseErrors != null
                && parseErrors.Count > 0)
            {
                var firstError =
                    parseErrors[0];

                throw new InvalidOperationException(
                    $"SQL parse edilemedi. Satır {firstError.Line}, Kolon {firstError.Column}: {firstError.Message}");
            }

            var sqlGeneratorOptions =
                new SqlScriptGeneratorOptions
                {
                    KeywordCasing =
                        KeywordCasing.Uppercase,

                    IncludeSemicolons =
                        true,

                    AlignClauseBodies = false,
                    AlignColumnDefinitionFields = false,

                    NewLineBeforeFromClause = true,
                    NewLineBeforeWhereClause = true,
                    NewLineBeforeGroupByClause = true,
                    NewLineBeforeOrderByClause = true,
                    NewLineBeforeHavingClause = true,
                    NewLineBeforeJoinClause = true,
                    NewLineBeforeOutputClause = true
                };

            var generator =
                new Sql160ScriptGenerator(
                    sqlGeneratorOptions);

            string formattedSql;

            generator.GenerateScript(
                fragment,
                out formattedSql);

            // Joins a line break after a JOIN keyword, e.g. "LEFT OUTER JOIN\n    t" becomes "LEFT
            // OUTER JOIN t".
            formattedSql = Regex.Replace(
                formattedSql,
                @"\b(INNER|(?:LEFT|RIGHT|FULL)(?:\s+OUTER)?|CROSS)\s+JOIN\s*\r?\n\s*",
                "$1 JOIN ",
                RegexOptions.IgnoreCase);

            // This applies to every line that begins with ON, after optional whitespace. For
            // example, "JOIN t\r\n    ON a = b" becomes "JOIN t ON a = b"; the leading \s* also
            // removes trailing spaces on the previous line.
            formattedSql = Regex.Replace(
                formattedSql,
                @"\s*\r?\n\s*ON\s+",
                " ON ",
                RegexOptions.IgnoreCase);

            formattedSql =
                commentPreserver.Restore(
                    formattedSql,
                    preservationResult);

            // Trim removes the generator's surrounding whitespace, including the trailing newline.
            // ApplyBaseIndent then prefixes every non-blank line with the original first line's
            // indent.
            formattedSql =
                ApplyBaseIndent(
                    formattedSql.Trim(),
                    baseIndent);

            return formattedSql;
        }

        /// <summary>
        /// Must run on the UI thread; Execute switches to the main thread before its first call.
        /// </summary>
        private void ShowMessage(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            VsShellUtilities.ShowMessageBox(
                package,
                message,
                "selreLor",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_INFO,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// With (?m), ^ matches at each line start, so leading blank lines are skipped. "\n
        /// \tSELECT" returns "  \t", and whitespace-only input returns empty.
        /// </summary>
        private static string GetBaseIndent(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return string.Empty;

            var match =
                Regex.Match(
                    sql,
                    @"(?m)^(?<indent>[ \t]*)\S");

            if (!match.Success)
                return string.Empty;

            return match.Groups["indent"].Value;
        }

        private static string ApplyBaseIndent(
            string sql,
            string baseIndent)
        {
            if (string.IsNullOrEmpty(sql)
                || string.IsNullOrEmpty(baseIndent))
            {
                return sql;
            }

            // The lookahead inserts the indent at the start of each line holding non-whitespace
            // and leaves blank lines unchanged. With "  ", "SELECT a\r\nFROM t" becomes "  SELECT
            // a\r\n  FROM t".
            return Regex.Replace(
                sql,
                @"(?m)^(?=[ \t]*\S)",
                baseIndent);
        }
    }
}
