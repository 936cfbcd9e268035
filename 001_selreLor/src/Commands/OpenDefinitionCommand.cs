/*
 * Adds a menu command that opens the definition of the SQL object under the editor cursor in a new
 * query window. Execute takes the active text selection and the active connection, resolves an
 * object reference with SqlObjectReferenceResolver, and asks SqlObjectDefinitionService for that
 * object's definition. A found definition is formatted with SqlDefinitionFormatter and inserted
 * into a blank script created with the active window's connection. A missing connection, reference
 * or definition shows an info message and stops. Exceptions are passed to GardeRia.Error and
 * shown.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using selreLor.Diagnostics;
using selreLor.Formatting;
using selreLor.Metadata;
using selreLor.Parsing;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Commands
{
    internal sealed class OpenDefinitionCommand
    {
        public const int CommandId = 261;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        /// <summary>
        /// This is the owner of the message boxes and the source of the DTE service.
        /// </summary>
        private readonly AsyncPackage _package;

        private OpenDefinitionCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
            _package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var command = new OleMenuCommand(Execute, commandId);

            commandService.AddCommand(command);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService =
                await package.GetServiceAsync(
                    typeof(IMenuCommandService)) as OleMenuCommandService;

            if (commandService == null)
                return;

            new OpenDefinitionCommand(package, commandService);
        }

        /// <summary>
        /// The handler is async void, so an exception that escaped it would not reach the caller.
        /// The body therefore sits inside the try.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory
                    .SwitchToMainThreadAsync();

                var dte =
    await _package.GetServiceAsync(typeof(EnvDTE.DTE))
        as EnvDTE.DTE;

                if (dte?.ActiveDocument?.Selection
                    is not EnvDTE.TextSelection selection)
                {
                    return;
                }

                var connection =
                    SsmsConnectionService.GetActiveConnection();

                if (connection == null)
                {
                    ShowMessage(
                        "Aktif SQL bağlantısı bulunamadı.");

                    return;
                }

                // Resolve receives the connection's database name along with the selection. The
                // reference it returns carries its own database, schema and object names, and
                // those three are what the definition lookup uses.
                var reference =
                    SqlObjectReferenceResolver.Resolve(
                        selection,
                        connection.DatabaseName);

                if (reference == null)
                {
                    ShowMessage(
                        "Cursor altında SQL objesi bulunamadı.");

                    return;
                }

                var definition =
                    await SqlObjectDefinitionService.GetDefinitionAsync(
                        connection,
                        reference.DatabaseName,
                        reference.SchemaName,
                        reference.ObjectName);

                if (definition == null)
                {
                    // The text names the object as schema.object, for example "dbo.GetOrders",
                    // with no database part.
                    ShowMessage(
                        reference.SchemaName + "." +
                        reference.ObjectName +
                        " için Procedure veya View bulunamadı.");

                    return;
                }

                // This returns to the main thread after the awaited lookup, before formatting and
                // the editor work in OpenInNewQuery, which asserts the UI thread.
                await ThreadHelper.JoinableTaskFactory
                    .SwitchToMainThreadAsync();

var formattedSql =
    SqlDefinitionFormatter.Format(
        definition);

OpenInNewQuery(dte, formattedSql);
}
catch (Exception ex)
{
    GardeRia.Error(
        ex,
        "selreLor.Commands.OpenDefinitionCommand.Execute");

    // The exception may have been thrown on either side of an await, so the handler switches to
    // the main thread again before ShowMessage runs its UI-thread check.
    await ThreadHelper.JoinableTaskFactory
        .SwitchToMainThreadAsync();

    ShowMessage(
        "Open Definition hatası:\r\n\r\n" +
        ex.Message);
}
        }

        private static void OpenInNewQuery(
            EnvDTE.DTE dte,
            string sql)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenInNewQuery));

            // This reads the connection of the window that is active now. It is taken before the
            // blank script is created, because the code below treats the new script as the active
            // document. When there is no such window, null is passed on as it is.
            var presetConnInfo =
                ServiceCache.ScriptFactory.CurrentlyActiveWndConnectionInfo?
                    .UIConnectionInfo;

            ScriptFactory.Instance.CreateNewBlankScript(
                ScriptType.Sql,
                presetConnInfo,
                null);

            // This relies on the new script being the active document. Without a text selection
            // there, the SQL is not inserted.
            if (dte.ActiveDocument?.Selection is not EnvDTE.TextSelection selection)
                return;

            selection.Insert(sql, 1);
        }

        /// <summary>
        /// Shows an info-icon OK box owned by the package. It throws if it is not called on the UI
        /// thread.
        /// </summary>
        private void ShowMessage(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowMessage));

            VsShellUtilities.ShowMessageBox(
                _package,
                message,
                "selreLor",
                OLEMSGICON.OLEMSGICON_INFO,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
