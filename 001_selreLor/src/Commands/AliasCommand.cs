using System;
using System.ComponentModel.Design;
using EnvDTE;
using selreLor.Features;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace selreLor.Commands
{
    /// <summary>
    /// Alias command handler.
    /// </summary>
    internal sealed class AliasCommand
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int CommandId = 0x0102;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage _package;

        /// <summary>
        /// Initializes a new instance of the <see cref="AliasCommand"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        /// <param name="commandService">Command service to add command to, not null.</param>
        private AliasCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            var menuCommandID = new CommandID(CommandSet, CommandId);
            var menuItem = new OleMenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await package.GetServiceAsync(typeof(System.ComponentModel.Design.IMenuCommandService)) is OleMenuCommandService commandService)
            {
                new AliasCommand(package, commandService);
            }
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Blocks the UI thread on the async service lookup. This is tolerated because the call
            // is already on the main thread.
            DTE dte = _package.GetServiceAsync(typeof(EnvDTE.DTE)).GetAwaiter().GetResult() as EnvDTE.DTE;
            TextSelection selection = dte?.ActiveDocument?.Selection as TextSelection;
            
            if (selection == null) return;

            string tableName = GetPreviousObjectName(selection);

            if (string.IsNullOrWhiteSpace(tableName)) return;

            // Basic safety checks
            if (tableName.IndexOf(" AS ", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Only word characters and dots are allowed. This rejects bracketed or quoted names
            // and any text with spaces.
            if (!System.Text.RegularExpressions.Regex.IsMatch(tableName, @"^[\w\.]+$")) return;

            // The alias is built from the last part only, so "dbo.Orders" uses "Orders".
            string[] segments = tableName.Split('.');
            string lastSegment = segments[segments.Length - 1];

            string alias = SqlAliasGenerator.Generate(lastSegment);
            
            if (string.IsNullOrWhiteSpace(alias)) return;

            // Unlike the Tab expansion, no NOLOCK hint is added. The trailing space leaves the
            // caret ready for the next token.
            string textToInsert = " AS " + alias + " ";
            
            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            selection.Insert(textToInsert, (int)vsInsertFlags.vsInsertFlagsContainNewText);
            selection.MoveToPoint(cursor);
            selection.CharRight(false, textToInsert.Length);
        }

        /// <summary>
        /// Walks left from the caret over letters, digits, '_' and '.', returning the identifier
        /// that ends at the caret, or empty if the caret follows some other character.
        /// </summary>
        private static string GetPreviousObjectName(TextSelection selection)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            EditPoint cursor = selection.ActivePoint.CreateEditPoint();
            EditPoint start = cursor.CreateEditPoint();

            while (start.AbsoluteCharOffset > 1)
            {
                EditPoint temp = start.CreateEditPoint();
                temp.CharLeft(1);
                string ch = temp.GetText(start);
                if (string.IsNullOrEmpty(ch))
                    break;

                char c = ch[0];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                    break;

                start.CharLeft(1);
            }

            return start.GetText(cursor).Trim();
        }
    }
}
