/*
 * Registers a menu command that opens the About dialog. InitializeAsync switches to the UI thread,
 * asks the package for the menu command service, and adds a MenuCommand for this command set and
 * ID whose click handler builds a new AboutWindow and shows it modally.
 */
using System;
using System.ComponentModel.Design;
using selreLor.About;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Commands
{
    internal sealed class AboutCommand
    {
        public const int CommandId = 0x0113;
        private static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private AboutCommand()
        {
        }

        public static async Task InitializeAsync(Microsoft.VisualStudio.Shell.AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // If the service is missing or is not an OleMenuCommandService, no command is added.
            if (await package.GetServiceAsync(typeof(System.ComponentModel.Design.IMenuCommandService)) is OleMenuCommandService commandService)
            {
                var menuCommandID = new CommandID(CommandSet, CommandId);
                var menuItem = new MenuCommand((sender, e) =>
                {
                    var aboutWindow = new About.AboutWindow();
                    aboutWindow.ShowDialog();
                }, menuCommandID);
                
                commandService.AddCommand(menuItem);
            }
        }
    }
}
