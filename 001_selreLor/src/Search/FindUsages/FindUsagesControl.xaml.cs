/*
 * Hosts the Find Usages UI, where the user types a Schema.Object name and sees which procedures,
 * views, functions and triggers reference it. The search button, the Enter key and the internal
 * SearchAsync all run ExecuteSearchAsync. That method parses the name, queries the active
 * connection's database and fills the grid. While it runs, the inputs are disabled and a loading
 * overlay covers the grid. Double-clicking a row opens that object's formatted definition in a new
 * SQL script on the active window's connection.
 */
using selreLor.Diagnostics;
using selreLor.Formatting;
using selreLor.Metadata;
using System;
using System.Windows;
using System.Windows.Input;

namespace selreLor.Search.FindUsages
{
    public partial class FindUsagesControl
    {
        public FindUsagesControl()
        {
            InitializeComponent();

            btnSearch.Click +=
                BtnSearch_Click;

            txtObjectName.KeyDown +=
                TxtObjectName_KeyDown;

            gridResults.MouseDoubleClick +=
                GridResults_MouseDoubleClick;
        }

        /// <summary>
        /// The method is async void to fit the event signature, and ExecuteSearchAsync catches
        /// exceptions raised in its body.
        /// </summary>
        private async void BtnSearch_Click(
            object sender,
            RoutedEventArgs e)
        {
            await ExecuteSearchAsync();
        }

        /// <summary>
        /// The button, the Enter key and SearchAsync all share this method, so every search path
        /// checks input and reports errors the same way.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteSearchAsync()
        {
            try
            {
                var objectText =
                    txtObjectName.Text?.Trim();

                if (string.IsNullOrWhiteSpace(objectText))
                {
                    return;
                }

                // Parsing happens before the controls are disabled, so an invalid name shows only
                // the format message, and the finally block leaves the controls enabled.
                if (!TryParseObjectName(
                        objectText,
                        out var schemaName,
                        out var objectName))
                {
                    MessageBox.Show(
                        "Obje adını Schema.Object formatında giriniz.\r\n\r\nÖrnek: Customer.SecureLogin",
                        "selreLor");

                    return;
                }

                btnSearch.IsEnabled = false;
                txtObjectName.IsEnabled = false;

                gridResults.Opacity = 0.35;

                loadingOverlay.Visibility =
                    Visibility.Visible;

                var connectionInfo =
                    SsmsConnectionService
                        .GetActiveConnection();

                // A missing connection is reported to the user, whereas an empty name returns
                // silently.
                if (connectionInfo == null)
                {
                    MessageBox.Show(
                        "Aktif SQL bağlantısı bulunamadı.",
                        "selreLor");

                    return;
                }

                var results =
                    await FindUsagesService.SearchAsync(
                        connectionInfo,
                        connectionInfo.DatabaseName,
                        schemaName,
                        objectName);

                // The results replace the previous grid contents.
                gridResults.ItemsSource = results;
            }
            catch (Exception ex)
            {
                GardeRia.Error(
                    ex,
                    "selreLor.Search.FindUsages.FindUsagesControl.ExecuteSearchAsync");

                MessageBox.Show(
                    "Find Usages hatası:\r\n\r\n" + ex.Message,
                    "selreLor");
            }
            finally
            {
                gridResults.Opacity = 1;

                loadingOverlay.Visibility =
                    Visibility.Collapsed;

                txtObjectName.IsEnabled = true;
                btnSearch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Brackets are stripped, then the text must split on '.' into exactly two non-blank parts.
        /// "[Customer].[SecureLogin]" becomes "Customer.SecureLogin" and yields Customer and
        /// SecureLogin. "dbo.a.b" gives three tokens and " .x" gives a blank schema, so both return
        /// false. A name containing '.' splits into extra parts and is rejected.
        /// </summary>
        private static bool TryParseObjectName(
            string text,
            out string schemaName,
            out string objectName)
        {
            // Both outputs are set first because every out parameter must be assigned before any
            // return.
            schemaName = null;
            objectName = null;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var tokens =
                text
                    .Replace("[", string.Empty)
                    .Replace("]", string.Empty)
                    .Trim()
                    .Split('.');

            if (tokens.Length != 2)
            {
                return false;
            }

            schemaName = tokens[0].Trim();
            objectName = tokens[1].Trim();

            return !string.IsNullOrWhiteSpace(schemaName)
                   && !string.IsNullOrWhiteSpace(objectName);
        }

        private void TxtObjectName_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            // Marking Enter as handled and then raising ClickEvent runs the same search path as a
            // mouse click.
            e.Handled = true;

            btnSearch.RaiseEvent(
                new RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        private async void GridResults_MouseDoubleClick(
                object sender,
                MouseButtonEventArgs e)
        {
            try
            {

                if (!(gridResults.SelectedItem
                      is FindUsagesResult result))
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

                // The definition is read by the row's schema and object name, and a null result
                // ends the handler without a message.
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

                // After the awaited read, the DTE and the script factory are used on the UI
                // thread.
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

                var connInfo =
                    Microsoft.SqlServer.Management.UI.VSIntegration
                        .ServiceCache
                        .ScriptFactory
                        .CurrentlyActiveWndConnectionInfo;

                var uiInfo =
                    connInfo?.UIConnectionInfo;

                // Opens a blank SQL script bound to the active query window's connection, or with
                // a null connection when there is no such window.
                Microsoft.SqlServer.Management.UI.VSIntegration
                    .Editors.ScriptFactory.Instance
                    .CreateNewBlankScript(
                        Microsoft.SqlServer.Management.UI.VSIntegration
                            .Editors.ScriptType.Sql,
                        uiInfo,
                        null);

                // The new script is expected to be the active document; without a text selection,
                // nothing is inserted.
                if (!(dte.ActiveDocument?.Selection
                      is EnvDTE.TextSelection selection))
                {
                    return;
                }

                selection.Insert(
                    formattedSql,
                    (int)EnvDTE.vsInsertFlags.vsInsertFlagsCollapseToEnd);

            }
            catch (Exception ex)
            {
                // Any failure in fetching, formatting or inserting is logged under this method's
                // full name and shown in a message box.
                GardeRia.Error(
                    ex,
                    "selreLor.Search.FindUsages.FindUsagesControl.GridResults_MouseDoubleClick");

                MessageBox.Show(
                    "Open Definition hatası:\r\n\r\n" + ex.Message,
                    "selreLor");
            }
        }
        /// <summary>
        /// Starts a search for a given object from other code. The name is written into the text
        /// box as "schema.object" and parsed back by ExecuteSearchAsync, so a part containing '.'
        /// fails the format check.
        /// </summary>
        internal async System.Threading.Tasks.Task SearchAsync(
           string schemaName,
           string objectName)
        {
            txtObjectName.Text =
                schemaName + "." + objectName;

            await ExecuteSearchAsync();
        }

    }
}
