/*
 * Adds a context-menu command that searches for usages of the SQL object under the editor
 * selection. BeforeQueryStatus runs before the menu shows and hides the command unless two things
 * hold: the user is authorized, and GetCurrentReference can resolve an object reference from the
 * active document's selection against the active connection's database. Execute resolves the
 * reference again at click time, opens the Find Usages tool window and passes the schema and
 * object names to its FindUsagesControl. It shares its command set GUID with FindUsagesCommand and
 * differs only by command id.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using selreLor.Metadata;
using selreLor.Parsing;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Search.FindUsages
{
    internal sealed class FindUsagesContextCommand
    {
        public const int CommandId = 0x010B;
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private FindUsagesContextCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var menuItem = new OleMenuCommand(Execute, commandId);
            // OleMenuCommand is used instead of MenuCommand so BeforeQueryStatus can change
            // visibility each time the menu is queried.
            menuItem.BeforeQueryStatus += BeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (!(await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService))
                return;

            _ = new FindUsagesContextCommand(package, commandService);
        }

        private void BeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BeforeQueryStatus));

            if (!(sender is OleMenuCommand command))
                return;

            if (!Security.AuthorizationCommandHelper.IsAuthorized())
            {
                command.Visible = false;
                command.Enabled = false;
                return;
            }

            // The command is hidden by default and shown only once a reference resolves; Enabled
            // is left unchanged when no reference resolves.
            command.Visible = false;

            var reference = GetCurrentReference();
            if (reference == null)
                return;

            command.Visible = true;
            command.Enabled = true;
        }

        /// <summary>
        /// The reference is resolved again here because the selection may have moved since the menu
        /// was shown.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var reference = GetCurrentReference();
            if (reference == null)
                return;

            if (!(await _package.ShowToolWindowAsync(typeof(FindUsagesToolWindow), 0, true, _package.DisposalToken) is FindUsagesToolWindow window))
                return;

            // If the pane content is not a FindUsagesControl, the window stays open but no search
            // runs.
            if (!(window.Content is FindUsagesControl control))
                return;

            await control.SearchAsync(reference.SchemaName, reference.ObjectName);
        }

        private SqlObjectReference GetCurrentReference()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetCurrentReference));

            var dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            var doc = dte?.ActiveDocument;
            if (!(doc?.Selection is TextSelection selection))
                return null;

            // Without an active connection there is no database name to resolve against, so no
            // reference is returned.
            var conn = SsmsConnectionService.GetActiveConnection();

            if (conn == null)
                return null;

            return SqlObjectReferenceResolver.Resolve(selection, conn.DatabaseName);
        }
    }
}
