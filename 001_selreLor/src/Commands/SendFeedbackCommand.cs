/*
 * Adds a menu command that opens FeedbackWindow as a modal dialog. Any exception while creating or
 * showing the window is logged, and a critical message box is shown instead. InitializeAsync must
 * run once for the item to exist.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using selreLor.Feedback;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Commands
{
    internal sealed class SendFeedbackCommand
    {
        public const int CommandId = 274;
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private SendFeedbackCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            CommandID menuCommandID = new CommandID(CommandSet, CommandId);
            OleMenuCommand menuItem = new OleMenuCommand(Execute, menuCommandID);

            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Switches to the main thread before fetching the menu service; if the service is not an
        /// OleMenuCommandService, nothing is registered and no error is raised.
        /// </summary>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            OleMenuCommandService commandService =
                await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;

            if (commandService == null)
                return;

            // The instance is not stored; the command's Execute delegate keeps it alive.
            new SendFeedbackCommand(package, commandService);
        }

        /// <summary>
        /// async void fits the event handler signature; the try/catch keeps exceptions thrown by
        /// the window code from leaving this handler.
        /// </summary>
        private async void Execute(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                FeedbackWindow window = new FeedbackWindow();
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Diagnostics.GardeRia.Error(
                    ex,
                    "selreLor.Commands.SendFeedbackCommand.Execute");

                // The message puts ex.Message after a fixed line and offers a single OK button.
                VsShellUtilities.ShowMessageBox(
                    _package,
                    "Feedback window could not be opened.\r\n\r\n" + ex.Message,
                    "selreLor",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_CRITICAL,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
