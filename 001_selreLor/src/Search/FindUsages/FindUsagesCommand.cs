/*
 * Registers a menu command that opens the Find Usages tool window. InitializeAsync has to switch
 * to the main thread to fetch the OleMenuCommandService, and if that service is missing no command
 * is registered. The constructor wires Execute to the command, and Execute starts showing the
 * window as a joinable task that it does not wait for.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Search.FindUsages
{
    internal sealed class FindUsagesCommand
    {
        public const int CommandId = 0x0109;
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private FindUsagesCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var menuItem = new MenuCommand(Execute, commandId);
            commandService.AddCommand(menuItem);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (!(await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService))
                return;

            _ = new FindUsagesCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

            // The task is not awaited, so the click handler returns at once and the exception
            // thrown below is not passed back to it.
            _ = _package.JoinableTaskFactory.RunAsync(async () =>
            {
                // Window id 0 with create set to true reuses the one instance of the window, or
                // creates it on first use.
                var window = await _package.ShowToolWindowAsync(typeof(FindUsagesToolWindow), 0, true, _package.DisposalToken);
                if (window == null)
                    throw new InvalidOperationException("Find Usages ToolWindow açılamadı.");
            });
        }
    }
}
