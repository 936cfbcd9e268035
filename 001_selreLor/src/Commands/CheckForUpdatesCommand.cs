/*
 * Registers a menu command that opens an update window, fills it with the latest update from
 * UpdateService or with the failure message, and shows it as a dialog. InitializeAsync runs on the
 * main thread to look up the menu command service; if that service is missing, the command is not
 * registered and nothing is reported.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using selreLor.Metadata;
using Microsoft.VisualStudio.Shell.Interop;
using selreLor.Parsing;
using selreLor.Updates;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Commands
{
    internal sealed class CheckForUpdatesCommand
    {
        /// <summary>
        /// Together with CommandSet this forms the CommandID the shell uses to route the menu
        /// invocation to this handler.
        /// </summary>
        public const int CommandId = 276;

        private static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private CheckForUpdatesCommand()
        {
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService =
                await package.GetServiceAsync(
                    typeof(IMenuCommandService)) as OleMenuCommandService;

            if (commandService == null)
                return;

            var commandId = new CommandID(CommandSet, CommandId);

            var command =
                new MenuCommand(
                    (sender, e) =>
                    {
                        CheckForUpdatesAsync();
                    },
                    commandId);

            commandService.AddCommand(command);
        }

        /// <summary>
        /// The result or the error text is written into the window before ShowDialog, so the dialog
        /// opens already filled; a failed lookup only changes what the window shows.
        /// </summary>
        private static async Task CheckForUpdatesAsync()
        {
            var window = new UpdateWindow();

            try
            {
                var update = await UpdateService.GetLatestAsync();
                window.ShowUpdateResult(update);
            }
            catch (Exception ex)
            {
                window.ShowError(ex.Message);
            }

            window.ShowDialog();
        }
    }
}
