/*
 * Adds a menu command that duplicates text in the active editor. A non-empty selection is copied
 * onto a new line after the line it ends on, and with no selection the caret's whole line is
 * copied below itself. Execute gets the DTE service synchronously, requires the active document's
 * selection to be a TextSelection, and picks one of the two helpers. Both helpers insert a line
 * break plus the copied text at the end of the current line, then move the caret right by the
 * inserted length so it ends at the end of the copy. Each step asserts that it is running on the
 * UI thread.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Commands
{
    internal sealed class DuplicateCommand
    {
        public const int CommandId = 259;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private DuplicateCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
            // Kept so that Execute can request the DTE service each time the command runs.
            _package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var command = new OleMenuCommand(Execute, commandId);

            commandService.AddCommand(command);
        }

        public static async System.Threading.Tasks.Task InitializeAsync(
            AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService =
                await package.GetServiceAsync(
                    typeof(IMenuCommandService)) as OleMenuCommandService;

            if (commandService == null)
                return;

            new DuplicateCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

var dte = _package
    .GetServiceAsync(typeof(EnvDTE.DTE))
    .GetAwaiter()
    .GetResult() as EnvDTE.DTE;

            // With no DTE, no active document, or a selection that is not a TextSelection, the
            // command ends without any message.
            if (dte?.ActiveDocument?.Selection is not EnvDTE.TextSelection selection)
                return;

            if (!selection.IsEmpty)
            {
                DuplicateSelection(selection);
            }
            else
            {
                DuplicateLine(selection);
            }
        }

        private static void DuplicateSelection(EnvDTE.TextSelection selection)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                nameof(DuplicateSelection));

            string text = selection.Text;

            // Execute only calls this for a non-empty selection, so this guard only stops text
            // that comes back null or empty.
            if (string.IsNullOrEmpty(text))
                return;

            EnvDTE.EditPoint bottomEdit =
                selection.BottomPoint.CreateEditPoint();

            // This collapses the selection to its bottom end and then moves to the end of that
            // line, so the copy goes after the whole last line even when the selection ends
            // mid-line. Example: selecting "bc" in "abcd" inserts a line break plus "bc" after
            // "d".
            selection.MoveToPoint(
                bottomEdit,
                Extend: false);

            selection.EndOfLine(Extend: false);

            string duplicatedText =
                Environment.NewLine + text;

            // This is the position where the text is inserted. After the insert, the caret is
            // moved back here and then stepped across the new text.
            EnvDTE.EditPoint restorePoint =
                selection.ActivePoint.CreateEditPoint();

            selection.Insert(
                duplicatedText,
                (int)EnvDTE.vsInsertFlags.vsInsertFlagsContainNewText);

            selection.MoveToPoint(
                restorePoint,
                Extend: false);

            // Moving right by the inserted length, each line break counted as the one step the
            // editor takes over it, leaves the caret at the end of the copy so a repeat duplicates
            // again below.
            selection.CharRight(
                Extend: false,
                Count: duplicatedText.Replace("\r\n", "\n").Length);
        }

        private static void DuplicateLine(EnvDTE.TextSelection selection)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                nameof(DuplicateLine));

            // The caret goes to column one and then to the line end, so start and end bracket the
            // full line, including any leading whitespace.
            selection.StartOfLine(
                EnvDTE.vsStartOfLineOptions.vsStartOfLineOptionsFirstColumn,
                Extend: false);

            var start =
                selection.ActivePoint.CreateEditPoint();

            selection.EndOfLine(
                Extend: false);

            var end =
                selection.ActivePoint.CreateEditPoint();

            // On an empty line this is an empty string, so only a line break is inserted, which
            // duplicates the blank line.
            string line =
                start.GetText(end);

            string duplicatedText =
                Environment.NewLine + line;

            // The caret sits at the end of the original line here, so the copy starts right after
            // that line's last character.
            EnvDTE.EditPoint restorePoint =
                selection.ActivePoint.CreateEditPoint();

            selection.Insert(
                duplicatedText,
                (int)EnvDTE.vsInsertFlags.vsInsertFlagsContainNewText);

            selection.MoveToPoint(
                restorePoint,
                Extend: false);

            // The editor takes a line break as one step, so "\r\n" counts once.
            selection.CharRight(
                Extend: false,
                Count: duplicatedText.Replace("\r\n", "\n").Length);
        }
    }
}
