/*
 * Adds a menu command that backs up the open query windows to a session file. Execute gets the DTE
 * service and builds a QuerySessionManager on it to take a snapshot. It saves that snapshot
 * through QuerySessionStorage and reports the open-query count and
 * QuerySessionStorage.SessionFilePath. A missing DTE service is raised as an exception, so it
 * takes the same path as other failures: it is passed to GardeRia.Error and shown with the full
 * exception text.
 */
using System;
using System.ComponentModel.Design;
using selreLor.Diagnostics;
using selreLor.Session;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Commands
{
    internal sealed class SaveQuerySessionCommand
    {
        public const int CommandId = 262;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        /// <summary>
        /// This is the source of the DTE service and the owner of both message boxes.
        /// </summary>
        private readonly AsyncPackage _package;

        private SaveQuerySessionCommand(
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

            new SaveQuerySessionCommand(package, commandService);
        }

        /// <summary>
        /// The handler is async void, so the try also covers the first main-thread switch, and
        /// nothing thrown here escapes to the caller.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                var dte =
                    await _package.GetServiceAsync(typeof(EnvDTE.DTE))
                    as EnvDTE.DTE;

                // Throwing instead of returning routes this case through the catch, where it is
                // logged and shown.
                if (dte == null)
                    throw new InvalidOperationException(
                        "DTE servisi alınamadı.");

                // The manager works on the DTE passed in. The snapshot is taken once, and that
                // same object is counted and then saved.
                var manager = new QuerySessionManager(dte);

                var snapshot =
                    manager.CreateSnapshot();

                // Save appends the closed history entries to the same list, so the open queries
                // are counted first.
                var openQueryCount =
                    snapshot.Queries.Count;

                QuerySessionStorage.Save(snapshot);

                VsShellUtilities.ShowMessageBox(
                    _package,
                    "Yedekleme tamamlandı.\r\n\r\n" +
                    "Query sayısı: " +
                    openQueryCount + "\r\n" +
                    "Dosya: " +
                    QuerySessionStorage.SessionFilePath,
                    "selreLor",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Commands" +
                    ".SaveQuerySessionCommand.Execute");

                // The catch may be entered after an await, so it switches to the main thread again
                // before showing the box.
                await ThreadHelper.JoinableTaskFactory
                    .SwitchToMainThreadAsync();

                // ex.ToString() puts the exception type, message and stack trace into the box, not
                // just the message.
                VsShellUtilities.ShowMessageBox(
                    _package,
                    "Query Session yedekleme hatası:\r\n\r\n" +
                    ex.ToString(),
                    "selreLor",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
