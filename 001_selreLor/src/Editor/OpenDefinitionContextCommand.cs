/*
 * Adds an editor context command that opens the definition of the SQL object at the cursor in a
 * new query window. InitializeAsync registers the command with the package's menu command service.
 * BeforeQueryStatus shows and enables it only for an authorized user, and only when a reference
 * can be resolved from the current selection and active connection. Execute resolves the reference
 * again, loads the object's definition from the server, formats it and inserts it into a new blank
 * SQL script. Errors in Execute are logged and shown in a message box.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using selreLor.Diagnostics;
using selreLor.Formatting;
using selreLor.Metadata;
using selreLor.Parsing;
using selreLor.Security;
using EnvDTE;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Editor
{
    internal sealed class OpenDefinitionContextCommand
    {
            /// <summary>
            /// This Guid and CommandId together form the CommandID the menu item is registered
            /// under.
            /// </summary>
            public static readonly Guid
        CommandSet =
            new Guid(
                "9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

    public const int CommandId = 0x010A;

        private readonly AsyncPackage _package;

        private OpenDefinitionContextCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
            _package = package;

            var commandId =
                new CommandID(
                    CommandSet,
                    CommandId);

            var menuItem =
                new OleMenuCommand(
                    Execute,
                    commandId);

            menuItem.BeforeQueryStatus +=
                BeforeQueryStatus;

            // The instance is not stored anywhere else; the command service keeps the menu item,
            // whose handlers keep the instance alive.
            commandService.AddCommand(menuItem);
        }

        public static async Task InitializeAsync(
            AsyncPackage package)
        {
            // Switching first makes the service lookup and the registration run on the UI thread.
            await ThreadHelper
                .JoinableTaskFactory
                .SwitchToMainThreadAsync();

            var commandService =
                await package
                    .GetServiceAsync(typeof(IMenuCommandService))
                as OleMenuCommandService;

            // Without the service, the command is not registered and no error is raised.
            if (commandService == null)
                return;

            new OpenDefinitionContextCommand(
                package,
                commandService);
        }

        private void BeforeQueryStatus(
            object sender,
            EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var command =
                sender as OleMenuCommand;

            if (command == null)
                return;

            // An unauthorized user gets a hidden, disabled command, and reference resolution is
            // skipped.
            if (!AuthorizationCommandHelper.IsAuthorized())
            {
                command.Visible = false;
                command.Enabled = false;

                return;
            }

            var reference =
                GetCurrentReference();

            // The status is recomputed on each query, so the item appears only while the cursor is
            // on a resolvable object.
            command.Visible =
                reference != null;

            command.Enabled =
                reference != null;
        }

        /// <summary>
        /// As an event handler this is async void, so the try block is the only place its
        /// exceptions are caught; nothing escaping it would reach the caller.
        /// </summary>
        private async void Execute(
            object sender,
            EventArgs e)
        {
            try
            {
                await ThreadHelper
                    .JoinableTaskFactory
                    .SwitchToMainThreadAsync();

                var reference =
                    GetCurrentReference();

                if (reference == null)
                    return;

                var connection =
                    SsmsConnectionService
                        .GetActiveConnection();

                if (connection == null)
                    return;

                // A null connection or a null definition ends the command with no message.
                var definition =
                    await SqlObjectDefinitionService
                        .GetDefinitionAsync(
                            connection,
                            reference.DatabaseName,
                            reference.SchemaName,
                            reference.ObjectName);

                if (definition == null)
                    return;

                // The await above can resume on a background thread, and the DTE and script calls
                // below need the UI thread, so this switches back first.
                await ThreadHelper
                    .JoinableTaskFactory
                    .SwitchToMainThreadAsync();

                var dte =
                    ServiceProvider
                        .GlobalProvider
                        .GetService(typeof(DTE))
                    as DTE;

                if (dte == null)
                    return;

                var sql =
                    SqlDefinitionFormatter.Format(
                        definition);

                var uiConnectionInfo =
                    ServiceCache
                        .ScriptFactory
                        .CurrentlyActiveWndConnectionInfo
                        ?.UIConnectionInfo;

                // The new window takes the active window's connection, or no connection when none
                // is available.
                ScriptFactory.Instance.CreateNewBlankScript(
                    ScriptType.Sql,
                    uiConnectionInfo,
                    null);

                // Reading the active document after the script is created picks up whichever
                // window is active at that point; the text is inserted there, with the caret left
                // after it.
                var selection =
                    dte.ActiveDocument?.Selection
                    as TextSelection;

                if (selection == null)
                    return;

                selection.Insert(
                    sql,
                    (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Commands." +
                    "OpenDefinitionContextCommand.Execute");

                System.Windows.MessageBox.Show(
                    "Open Definition hatası:" +
                    Environment.NewLine +
                    Environment.NewLine +
                    ex.Message,
                    "selreLor");
            }
        }

        /// <summary>
        /// Returns null when the active document has no text selection or there is no active
        /// connection; otherwise the resolver works from the selection and the connection's
        /// database name.
        /// </summary>
        private SqlObjectReference GetCurrentReference()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var dte =
                ServiceProvider.GlobalProvider.GetService(typeof(DTE))
                as DTE;

            var selection =
                dte?.ActiveDocument?.Selection
                as TextSelection;

            if (selection == null)
                return null;

            var connection =
                SsmsConnectionService.GetActiveConnection();

            if (connection == null)
                return null;

            return SqlObjectReferenceResolver.Resolve(
                selection,
                connection.DatabaseName);
        }
    }
}
