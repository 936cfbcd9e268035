/*
 * Adds a menu command that reloads the autocomplete metadata cache from the active SQL connection.
 * Execute switches to the main thread, takes the active connection, awaits
 * SqlMetadataCache.RefreshAsync and shows the returned object count in an info box. With no
 * connection it shows a warning and does no refresh. An exception is passed to GardeRia.Error and
 * shown in an error box with its message.
 */
using System;
using System.ComponentModel.Design;
using selreLor.Autocomplete;
using selreLor.Diagnostics;
using selreLor.Metadata;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Commands
{
    internal sealed class RefreshAutocompleteMetadataCommand
    {
        public const int CommandId = 268;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        /// <summary>
        /// Kept only as the owner passed to each message box that Execute shows.
        /// </summary>
        private readonly AsyncPackage _package;

        private RefreshAutocompleteMetadataCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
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

            new RefreshAutocompleteMetadataCommand(
                package,
                commandService);
        }

        /// <summary>
        /// The switch comes before the try, so the connection lookup and the warning box run on the
        /// main thread. An exception from the switch itself is outside the catch.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                var connectionInfo =
                    SsmsConnectionService.GetActiveConnection();

                if (connectionInfo == null)
                {
                    VsShellUtilities.ShowMessageBox(
                        _package,
                        "Active SQL connection could not be found.",
                        "selreLor",
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);

                    return;
                }

                // The count is whatever RefreshAsync returns; for example, 1240 produces the text
                // "1240 metadata objects refreshed.".
                int count =
                    await SqlMetadataCache.RefreshAsync(connectionInfo);

                VsShellUtilities.ShowMessageBox(
                    _package,
                    count.ToString() +
                    " metadata objects refreshed.",
                    "selreLor",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Commands.RefreshAutocompleteMetadataCommand.Execute");

                VsShellUtilities.ShowMessageBox(
                    _package,
                    "Metadata refresh failed.\r\n\r\n" +
                    ex.Message,
                    "selreLor",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
