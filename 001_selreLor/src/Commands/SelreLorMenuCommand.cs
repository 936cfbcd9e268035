/*
 * Registers a menu command whose visibility and enabled state follow an authorization check. The
 * constructor adds the command and hooks BeforeQueryStatus, which the shell raises before it shows
 * the item. The handler keeps the command supported. It shows and enables the command only when
 * user authorization is switched off in FeatureFlags or the current user passes
 * UserAuthorizationService.
 */
using System;
using System.ComponentModel.Design;
using selreLor.Features;
using selreLor.Security;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Commands
{
    internal sealed class SelreLorMenuCommand
    {
        public const int CommandId = 0x1010;
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private readonly OleMenuCommand _command;

        private SelreLorMenuCommand(OleMenuCommandService commandService)
        {
            var menuCommandId = new CommandID(CommandSet, SelreLorMenuCommand.CommandId);
            _command = new OleMenuCommand(Execute, menuCommandId);
            _command.BeforeQueryStatus += OnBeforeQueryStatus;
            commandService.AddCommand(_command);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (await package.GetServiceAsync(typeof(System.ComponentModel.Design.IMenuCommandService)) is OleMenuCommandService commandService)
            {
                new SelreLorMenuCommand(commandService);
            }
        }

        private void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The check short-circuits: with EnableUserAuthorization false,
            // IsCurrentUserAuthorized is never called and the item is always visible and enabled.
            var authorized = !FeatureFlags.EnableUserAuthorization || UserAuthorizationService.IsCurrentUserAuthorized();
            _command.Supported = true;
            _command.Enabled = authorized;
            _command.Visible = authorized;
        }

        private void Execute(object sender, EventArgs e)
        {
        }
    }
}
