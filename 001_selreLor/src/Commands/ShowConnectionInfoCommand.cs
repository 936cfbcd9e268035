/*
 * Adds a test menu command that reports the active connection's server and database in a message
 * box. The item is shown and enabled only while FeatureFlags.ShowTestCommands is true, and the
 * flag is read each time the shell queries the item's status.
 */
using System;
using System.ComponentModel.Design;
using Task = System.Threading.Tasks.Task;
using selreLor.Features;
using selreLor.Metadata;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Commands
{
    internal sealed class ShowConnectionInfoCommand
    {
        public const int CommandId = 260;
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;
        /// <summary>
        /// Kept so OnBeforeQueryStatus can update this same command's state.
        /// </summary>
        private readonly OleMenuCommand _command;

        private ShowConnectionInfoCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            CommandID menuCommandID = new CommandID(CommandSet, CommandId);

            _command = new OleMenuCommand(Execute, menuCommandID);
            _command.BeforeQueryStatus += OnBeforeQueryStatus;

            commandService.AddCommand(_command);
        }

        private void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnBeforeQueryStatus));

            // Supported stays true while Enabled and Visible follow the flag, so with the flag off
            // the item is hidden and cannot be chosen.
            _command.Supported = true;
            _command.Enabled = FeatureFlags.ShowTestCommands;
            _command.Visible = FeatureFlags.ShowTestCommands;
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            OleMenuCommandService commandService =
                await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;

            if (commandService == null)
                return;

            // As with the feedback command, only the registered handler keeps this instance alive.
            new ShowConnectionInfoCommand(package, commandService);
        }

        /// <summary>
        /// Runs synchronously on the UI thread; ThrowIfNotOnUIThread throws when it is called from
        /// any other thread.
        /// </summary>
        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

            SsmsConnectionInfo info = SsmsConnectionService.GetActiveConnection();

            // A null result gives the fixed message; otherwise two lines, e.g. "Server: srv" and
            // "Database: Sales", joined by CRLF.
            string message = info == null
                ? "Aktif SQL bağlantısı bulunamadı."
                : "Server: " + info.ServerName + "\r\n" +
                  "Database: " + info.DatabaseName;

            VsShellUtilities.ShowMessageBox(
                _package,
                message,
                "selreLor",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_INFO,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
