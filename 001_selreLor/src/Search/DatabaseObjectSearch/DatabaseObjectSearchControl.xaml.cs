/*
 * Hosts the Database Object Search UI: a text box, a search button, a results grid and a preview
 * pane. Clicking search or pressing Enter runs a definition text search against the active
 * connection's database and fills the grid. Selecting a row shows that row's stored definition in
 * the preview without another query. Double-clicking a row reads the object's definition again,
 * formats it, opens a new blank SQL script on the active window's connection and inserts the text
 * there. Each async void handler catches and reports its own exceptions.
 */
using selreLor.Diagnostics;
using selreLor.Formatting;
using selreLor.Metadata;
using Microsoft.VisualStudio.Shell;
using System;
using System.Windows;
using System.Windows.Input;

namespace selreLor.Search.DatabaseObjectSearch
{
    public partial class DatabaseObjectSearchControl
    {
        private readonly DatabaseObjectSearchToolWindow _toolWindow;

        internal DatabaseObjectSearchControl(
            DatabaseObjectSearchToolWindow toolWindow)
        {
            // InitializeComponent must run first, because it creates the named controls that the
            // handlers below are attached to.
            InitializeComponent();

            _toolWindow = toolWindow;

            gridResults.SelectionChanged +=
                GridResults_SelectionChanged;

            btnSearch.Click +=
                BtnSearch_Click;

            txtSearch.KeyDown +=
                TxtSearch_KeyDown;

            gridResults.MouseDoubleClick +=
                GridResults_MouseDoubleClick;
        }

        /// <summary>
        /// As in Find Usages, a query or connection exception is logged and shown rather than
        /// escaping this async void handler. The finally block restores the controls.
        /// </summary>
        private async void BtnSearch_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var searchText =
                    txtSearch.Text?.Trim();

                // Blank input returns before the controls are disabled. The finally block still
                // runs, but it only sets the enabled state they already had.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    return;
                }

                // Disabling both inputs blocks a second search, by click or by Enter in the text
                // box, until this one finishes.
                btnSearch.IsEnabled = false;
                txtSearch.IsEnabled = false;

                gridResults.Opacity = 0.35;

                loadingOverlay.Visibility =
                    Visibility.Visible;

                var connectionInfo =
                    SsmsConnectionService
                        .GetActiveConnection();

                // With no active connection, the search stops without a message, and the finally
                // block hides the overlay and re-enables the controls.
                if (connectionInfo == null)
                {
                    return;
                }

                var results =
                    await DatabaseObjectSearchService
                        .SearchAsync(
                            connectionInfo,
                            connectionInfo.DatabaseName,
                            searchText);

                // The new list replaces the previous results, and the preview is cleared so an
                // earlier definition is not left beside them.
                gridResults.ItemsSource =
                    results;

                txtPreview.Clear();
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Search.DatabaseObjectSearch.DatabaseObjectSearchControl.BtnSearch_Click");

                MessageBox.Show(
                    "Database Object Search hatası:\r\n\r\n" + ex.Message,
                    "selreLor");
            }
            finally
            {
                gridResults.Opacity = 1;

                loadingOverlay.Visibility =
                    Visibility.Collapsed;

                txtSearch.IsEnabled = true;
                btnSearch.IsEnabled = true;
            }
        }

        private void GridResults_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The definition was already loaded by the search query, so no database round-trip
            // happens here. A null selection, or an item of another type, gives an empty preview.
            var selectedItem =
                gridResults.SelectedItem
                as DatabaseObjectSearchResult;

            txtPreview.Text =
                selectedItem?.Definition
                ?? string.Empty;
        }

        private void TxtSearch_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Only Enter triggers a search; other keys pass through to the text box.
            if (e.Key != Key.Return)
            {
                return;
            }

            // Marking Enter as handled stops further processing of the key. Raising ClickEvent
            // then runs BtnSearch_Click just as a mouse click would.
            e.Handled = true;

            btnSearch.RaiseEvent(
                new RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase
                        .ClickEvent));
        }

        private async void GridResults_MouseDoubleClick(
                object sender,
                MouseButtonEventArgs e)
        {
            try
            {
                // A double-click with no result row selected does nothing.
                if (!(gridResults.SelectedItem
                      is DatabaseObjectSearchResult result))
                {
                    return;
                }

                var connectionInfo =
                    SsmsConnectionService
                        .GetActiveConnection();

                if (connectionInfo == null)
                {
                    return;
                }

                // The definition is read again from the database by the row's schema and object
                // name. A null result ends the handler without a message.
                var definition =
                    await SqlObjectDefinitionService
                        .GetDefinitionAsync(
                            connectionInfo,
                            connectionInfo.DatabaseName,
                            result.SchemaName,
                            result.ObjectName);

                if (definition == null)
                {
                    return;
                }

                // The DTE and the SSMS script factory are used on the UI thread, so execution
                // returns there after the awaited read.
                await Microsoft.VisualStudio.Shell
                    .ThreadHelper
                    .JoinableTaskFactory
                    .SwitchToMainThreadAsync();

                var dte =
                    Microsoft.VisualStudio.Shell
                        .ServiceProvider
                        .GlobalProvider
                        .GetService(typeof(EnvDTE.DTE))
                    as EnvDTE.DTE;

                if (dte == null)
                {
                    return;
                }

                var formattedSql =
                    SqlDefinitionFormatter.Format(definition);

                // The currently active query window's connection becomes the new script's
                // connection. With no such window, uiInfo is null and is passed as null.
                var connInfo =
                    Microsoft.SqlServer.Management.UI.VSIntegration
                        .ServiceCache
                        .ScriptFactory
                        .CurrentlyActiveWndConnectionInfo;

                var uiInfo =
                    connInfo?.UIConnectionInfo;

                Microsoft.SqlServer.Management.UI.VSIntegration
                    .Editors.ScriptFactory.Instance
                    .CreateNewBlankScript(
                        Microsoft
                            .SqlServer
                            .Management
                            .UI
                            .VSIntegration
                            .Editors.ScriptType.Sql,
                        uiInfo,
                        null);

                // The newly opened blank script is expected to be the active document. If it
                // exposes no text selection, the formatted SQL is not inserted.
                if (!(dte.ActiveDocument?.Selection
                      is EnvDTE.TextSelection selection))
                {
                    return;
                }

                // Collapsing to the end leaves the caret after the inserted text instead of
                // selecting it.
                selection.Insert(
                    formattedSql,
                        (int)EnvDTE.vsInsertFlags.vsInsertFlagsCollapseToEnd);
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Search.DatabaseObjectSearch.DatabaseObjectSearchControl.GridResults_MouseDoubleClick");

                // The exception may surface after awaits, so the handler switches to the UI thread
                // before showing the shell message box.
                await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                    Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider,
                    "Open Definition hatası:\r\n\r\n" + ex.Message,
                    "selreLor",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_INFO,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
