/*
 * Registers a menu command that opens or focuses the Database Object Search tool window. The
 * package calls InitializeAsync, which fetches the menu command service on the UI thread and
 * builds an instance. The constructor binds the CommandSet and CommandId pair to Execute. Execute
 * then asks the package to show the window.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;

namespace selreLor.Search.DatabaseObjectSearch
{
    internal sealed class DatabaseObjectSearchCommand
    {
        /// <summary>
        /// The GUID and this numeric ID together identify the command, and the command service
        /// routes invocations of that pair to Execute.
        /// </summary>
        public const int CommandId = 264;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private DatabaseObjectSearchCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
            _package = package;

            var commandId =
                new CommandID(
                    CommandSet,
                    CommandId);

            var command =
                new MenuCommand(
                    Execute,
                    commandId);

            commandService.AddCommand(
                command);
        }

        public static async Task InitializeAsync(
            AsyncPackage package)
        {
            // The command service is fetched and used on the UI thread, so the switch comes first.
            await ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync();

            var commandService =
                await package
                    .GetServiceAsync(
                        typeof(IMenuCommandService))
                    as OleMenuCommandService;

            // Without the service, no command is registered and the menu item has no handler.
            if (commandService == null)
            {
                return;
            }

            // The instance is not stored: the MenuCommand added to the service references Execute,
            // which keeps the instance alive.
            new DatabaseObjectSearchCommand(
                package,
                commandService);
        }

        private void Execute(
            object sender,
            EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                nameof(Execute));

            ThreadHelper.JoinableTaskFactory
                .RunAsync(async () =>
                {
                    // Instance ID 0 with create set to true shows one shared window and builds it
                    // on first use. Execute returns before the window appears.
                    await _package
                        .ShowToolWindowAsync(
                            typeof(DatabaseObjectSearchToolWindow),
                            0,
                            true,
                            CancellationToken.None);
                });
        }
    }
}
