/*
 * Adds a menu command that shows the query history tool window. InitializeAsync must run first: on
 * the main thread it gets the menu command service and builds an instance whose constructor
 * registers the command. After that, Execute runs on each click and opens the window
 * asynchronously.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;


namespace selreLor.Session.History
{
    internal sealed class QueryHistoryCommand
    {
        public const int CommandId = 263;
        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly AsyncPackage _package;

        private QueryHistoryCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var menuItem = new MenuCommand(Execute, commandId);
            commandService.AddCommand(menuItem);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without the command service nothing is registered, and the menu item never reaches
            // Execute.
            if (commandService == null)
            {
                return;
            }

            // The instance is not stored; the menu command's Execute delegate keeps it reachable.
            _ = new QueryHistoryCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();


            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // Instance id 0 with create set makes the first click build the window and later
                // clicks show that same one.
                await _package.ShowToolWindowAsync(
                    typeof(QueryHistoryToolWindow),
                    0,
                    create: true,
                    cancellationToken: System.Threading.CancellationToken.None);
            });
        }
    }
}
