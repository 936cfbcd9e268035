/*
 * Adds a menu command that copies the selected cells of the active results grid as text built by
 * SqlValuesFormatter. Execute gets the grid, reads the selection with CopyAsSelectionReader,
 * formats it and sets it on the clipboard. InitializeAsync switches to the main thread to get the
 * menu command service, and the command is left unregistered if that service is null. A missing
 * grid or selection is reported in a message box, and any exception is passed to GardeRia.Error
 * and shown with its message.
 */
using System;
using System.ComponentModel.Design;
using System.Windows;
using selreLor.CopyAs;
using selreLor.CopyAs.Formatters;
using selreLor.Diagnostics;
using Microsoft.SqlServer.Management.UI.Grid;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Commands
{
    internal sealed class CopyAsSqlValuesCommand
    {
        public const int CommandId = 270;

        public static readonly Guid CommandSet =
            new Guid("9a2ba8af-9be1-4b80-8f85-d9e3348a9cc3");

        private CopyAsSqlValuesCommand(
            AsyncPackage package,
            OleMenuCommandService commandService)
        {
            var commandId = new CommandID(CommandSet, CommandId);

            var command =
                new OleMenuCommand(
                    Execute,
                    commandId);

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

            // The object is not kept by this code; the registered command's Execute delegate
            // references it.
            new CopyAsSqlValuesCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            try
            {
                GridControl gridControl =
                    ActiveResultsGridProvider.GetActiveGrid();

                if (gridControl == null)
                {
                    MessageBox.Show(
                        "GridControl bulunamadı.",
                        "selreLor");

                    return;
                }

                CopyAsSelection selection =
                    CopyAsSelectionReader.Read(gridControl);

                if (selection == null)
                {
                    MessageBox.Show(
                        "Seçili hücre bulunamadı.",
                        "selreLor");

                    return;
                }

                string sqlValues =
                    SqlValuesFormatter.Format(selection);

                // Only reached once both null checks pass; a formatter exception goes to the catch
                // instead, so the clipboard is not overwritten with partial text.
                Clipboard.SetText(sqlValues);
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Commands.CopyAsSqlValuesCommand.Execute");

                MessageBox.Show(
                    "SQL VALUES oluşturulamadı.\r\n\r\n" +
                    ex.Message,
                    "selreLor");
            }
        }
    }
}
