/*
 * Backs the Query History panel. It loads saved query sessions from QuerySessionStorage, newest
 * first, fills the server, database, status and date filter boxes from them, and shows the
 * filtered list in a grid with a SQL preview. Each search or filter change rebuilds the grid from
 * the in-memory _queries list. The delete buttons instead edit a fresh copy loaded from storage,
 * save it and reload everything. Opening an entry first tries an open document tied to its id,
 * then its file on disk, then a new script rebuilt from the stored SQL and connection details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.VisualStudio.Shell;
using System.IO;

namespace selreLor.Session.History
{
    public partial class QueryHistoryControl : UserControl
    {
        /// <summary>
        /// Full history list sorted by LastUpdatedAt, newest first; it stays null until LoadHistory
        /// runs, and it is the only source ApplyFilter reads.
        /// </summary>
        private List<QuerySessionItem> _queries;
        /// <summary>
        /// Set on Loaded; OpenQuery and FindOpenDocument do nothing while it is null.
        /// </summary>
        private EnvDTE.DTE _dte;

        public QueryHistoryControl()
        {
            InitializeComponent();

            Loaded += QueryHistoryControl_Loaded;

            txtSearch.TextChanged += TxtSearch_TextChanged;
            gridHistory.SelectionChanged += GridHistory_SelectionChanged;
            cmbServer.SelectionChanged += Filter_SelectionChanged;
            cmbDatabase.SelectionChanged += Filter_SelectionChanged;
            cmbStatus.SelectionChanged += Filter_SelectionChanged;
            cmbDate.SelectionChanged += Filter_SelectionChanged;
            btnDeleteSelected.Click += BtnDeleteSelected_Click;
            btnClearClosed.Click += BtnClearClosed_Click;
            btnClearAll.Click += BtnClearAll_Click;
        }

        private void QueryHistoryControl_Loaded(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueryHistoryControl_Loaded));
            _dte = ServiceProvider.GlobalProvider.GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;

            LoadHistory();
        }

        private void LoadHistory()
        {
            // Old entries are pruned before loading, so records past the retention setting never
            // reach the list or the filter choices.
            QuerySessionStorage.CleanupOldHistory(selreLor.Settings.SettingsService.Current.QueryHistoryRetentionDays);
            // A null snapshot or a null Queries list becomes an empty list, so the code that
            // follows can rely on _queries being non-null.
            _queries = QuerySessionStorage.Load()?.Queries
                           ?.OrderByDescending(x => x.LastUpdatedAt)
                           .ToList()
                       ?? new List<QuerySessionItem>();

            // Filter choices are rebuilt from the new list before filtering. Resetting the boxes
            // to index 0 also drops any earlier server, database, status or date choice, but the
            // search text is kept.
            LoadFilterValues();
            ApplyFilter();
        }
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Guards against a filter or search event arriving before LoadHistory has set the
            // list.
            if (_queries == null)
                return;

            // Trimmed so leading or trailing spaces take no part in the substring match.
            var searchText = txtSearch.Text?.Trim();

            IEnumerable<QuerySessionItem> query = _queries;

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // An entry matches if the text appears anywhere in the name, SQL, server or
                // database, ignoring case; for example, "orders" matches SQL containing "SELECT *
                // FROM Orders".
                query = query.Where(x =>
                    Contains(x.DocumentName, searchText) ||
                    Contains(x.SqlText, searchText) ||
                    Contains(x.ServerName, searchText) ||
                    Contains(x.DatabaseName, searchText));
            }

            // No selection or "All" applies no server filter; the same holds for the database box
            // below.
            var selectedServer = cmbServer.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(selectedServer) &&
                !string.Equals(selectedServer, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.ServerName, selectedServer, StringComparison.OrdinalIgnoreCase));
            }

            var selectedDb = cmbDatabase.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(selectedDb) &&
                !string.Equals(selectedDb, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.DatabaseName, selectedDb, StringComparison.OrdinalIgnoreCase));
            }

            // Any status other than Open or Closed, including All, applies no status filter.
            var status = cmbStatus.SelectedItem as string;
            if (string.Equals(status, "Open", StringComparison.OrdinalIgnoreCase))
                query = query.Where(x => x.IsOpen);
            else if (string.Equals(status, "Closed", StringComparison.OrdinalIgnoreCase))
                query = query.Where(x => !x.IsOpen);

            var date = cmbDate.SelectedItem as string;
            // Each range starts at local midnight and is compared against LastUpdatedAt as it is
            // stored.
            var now = DateTime.Now;

            if (string.Equals(date, "Today", StringComparison.OrdinalIgnoreCase))
            {
                var start = now.Date;
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 7 Days", StringComparison.OrdinalIgnoreCase))
            {
                // Today counts as one day, so AddDays(-6) covers seven calendar days: at 14:00 on
                // day 10 the start is midnight of day 4, and days 4 through 10 are included. The
                // 30-, 60-, 90- and 180-day cases subtract one less than their count in the same
                // way.
                var start = now.Date.AddDays(-6);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 30 Days", StringComparison.OrdinalIgnoreCase))
            {
                var start = now.Date.AddDays(-29);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 60 Days", StringComparison.OrdinalIgnoreCase))
            {
                var start = now.Date.AddDays(-59);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 90 Days", StringComparison.OrdinalIgnoreCase))
            {
                var start = now.Date.AddDays(-89);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 180 Days", StringComparison.OrdinalIgnoreCase))
            {
                var start = now.Date.AddDays(-179);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }
            else if (string.Equals(date, "Last 1 Year", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the day ranges, this one starts at midnight on the same calendar date one
                // year earlier.
                var start = now.Date.AddYears(-1);
                query = query.Where(x => x.LastUpdatedAt >= start);
            }


            // ToList runs the deferred filters once, and the preview is cleared because the grid
            // contents have been replaced.
            gridHistory.ItemsSource = query.ToList();
            txtPreview.Clear();
        }

        private void GridHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = gridHistory.SelectedItem as QuerySessionItem;
            // With no selection, the preview is empty.
            txtPreview.Text = item?.SqlText ?? string.Empty;
        }

        private static bool Contains(string value, string searchText)
        {
            // Null or blank fields never match; the comparison is ordinal and ignores case.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void GridHistory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GridHistory_MouseDoubleClick));

            var query = gridHistory.SelectedItem as QuerySessionItem;
            if (query == null)
                return;

            OpenQuery(query);
        }

        private void OpenQuery(QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenQuery));

            if (_dte == null || query == null)
                return;

            // An open entry is only activated if some document still carries its id; otherwise the
            // code falls through to reopening it.
            if (query.IsOpen)
            {
                var openDoc = FindOpenDocument(query.Id);
                if (openDoc != null)
                {
                    openDoc.Activate();
                    return;
                }
            }

            // A file-backed entry whose file still exists is reopened from disk. The code takes
            // the active document right after OpenFile as the opened file and tags it with the
            // query id so FindOpenDocument can find it later.
            if (query.IsFileBacked && !string.IsNullOrWhiteSpace(query.FilePath) && File.Exists(query.FilePath))
            {
                _dte.ItemOperations.OpenFile(query.FilePath);
                var openedDoc = _dte.ActiveDocument;
                if (openedDoc != null)
                {
                    QuerySessionDocumentCache.Set(openedDoc, query.Id);
                }
                return;
            }

            // Every other case, including a file that no longer exists, is rebuilt from the stored
            // SQL text.
            OpenHistoryQuery(query);
        }

        private void OpenHistoryQuery(QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenHistoryQuery));

            // Without a server name, a blank script opens with no connection.
            if (string.IsNullOrWhiteSpace(query.ServerName))
            {
                ScriptFactory.Instance.CreateNewBlankScript(ScriptType.Sql);
            }
            else
            {
                var connectionInfo = new UIConnectionInfo
                {
                    ServerName = query.ServerName,
                    ServerType = new Guid("8c91a03d-f9b4-46c0-a305-b5dcc79ff907"),
                    AuthenticationType = query.AuthenticationType,
                    UserName = query.UserName
                };

                // The DATABASE option is only set when a database name was stored.
                if (!string.IsNullOrWhiteSpace(query.DatabaseName))
                {
                    connectionInfo.AdvancedOptions.Set("DATABASE", query.DatabaseName);
                }

                if (Features.FeatureFlags.ForceTrustServerCertificateForSessionRestore)
                {
                    connectionInfo.AdvancedOptions.Set("ENCRYPT_CONNECTION", "True");
                    connectionInfo.AdvancedOptions.Set("TRUST_SERVER_CERTIFICATE", "True");
                }

                ScriptFactory.Instance.CreateNewBlankScript(ScriptType.Sql, connectionInfo, null);
            }

            // The new script is read as the active document right after CreateNewBlankScript; if
            // no document is active, nothing is tagged or inserted.
            var doc = _dte.ActiveDocument;
            if (doc == null)
                return;

            // Tagging the document with the query id lets a later open find and activate it
            // instead of creating a duplicate.
            QuerySessionDocumentCache.Set(doc, query.Id);

            QueryConnectionCache.Set(
                doc,
                query.ServerName,
                query.DatabaseName,
                query.AuthenticationType,
                query.UserName);

            var selection = doc.Selection as EnvDTE.TextSelection;
            if (selection == null)
                return;

            // Collapse-to-end leaves the caret after the inserted SQL; null text inserts an empty
            // string.
            selection.Insert(query.SqlText ?? string.Empty, (int)EnvDTE.vsInsertFlags.vsInsertFlagsCollapseToEnd);
        }

        private EnvDTE.Document FindOpenDocument(string queryId)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindOpenDocument));

            if (_dte == null || _dte.Documents == null || string.IsNullOrWhiteSpace(queryId))
                return null;

            // Documents are checked in order, and the first whose cached id matches, ignoring
            // case, is returned. An exception from one document is swallowed so the scan goes on.
            foreach (EnvDTE.Document doc in _dte.Documents)
            {
                try
                {
                    var docQueryId = QuerySessionDocumentCache.Get(doc);
                    if (string.Equals(docQueryId, queryId, StringComparison.OrdinalIgnoreCase))
                    {
                        return doc;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }
        private void LoadFilterValues()
        {
            // Items are rebuilt from scratch on each load, so the server and database choices
            // reflect only the current list.
            cmbServer.Items.Clear();
            cmbDatabase.Items.Clear();
            cmbStatus.Items.Clear();
            cmbDate.Items.Clear();

            cmbServer.Items.Add("All");
            cmbDatabase.Items.Add("All");

            // Distinct ignores case, so names that differ only by case give one choice, and the
            // choices are then sorted.
            foreach (var server in _queries.Where(x => !string.IsNullOrWhiteSpace(x.ServerName)).Select(x => x.ServerName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
            {
                cmbServer.Items.Add(server);
            }

            foreach (var db in _queries.Where(x => !string.IsNullOrWhiteSpace(x.DatabaseName)).Select(x => x.DatabaseName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
            {
                cmbDatabase.Items.Add(db);
            }

            cmbStatus.Items.Add("All");
            cmbStatus.Items.Add("Open");
            cmbStatus.Items.Add("Closed");

            cmbDate.Items.Add("All");
            cmbDate.Items.Add("Today");
            cmbDate.Items.Add("Last 7 Days");
            cmbDate.Items.Add("Last 30 Days");
            cmbDate.Items.Add("Last 60 Days");
            cmbDate.Items.Add("Last 90 Days");
            cmbDate.Items.Add("Last 180 Days");
            cmbDate.Items.Add("Last 1 Year");

            // Setting SelectedIndex raises SelectionChanged, which runs ApplyFilter against the
            // _queries list that is already loaded.
            cmbServer.SelectedIndex = 0;
            cmbDatabase.SelectedIndex = 0;
            cmbStatus.SelectedIndex = 0;
            cmbDate.SelectedIndex = 0;
        }
        private void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = gridHistory.SelectedItem as QuerySessionItem;
            if (selected == null)
                return;

            var confirm = MessageBox.Show(
                $"Delete selected query?\r\n\r\n{selected.DocumentName}",
                "selreLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Deletes work on a fresh snapshot from storage rather than on _queries.
            // SaveWithoutMerge writes that snapshot back, and LoadHistory then refreshes the grid
            // and the filter choices.
            var snapshot = QuerySessionStorage.Load();
            if (snapshot?.Queries == null)
                return;

            // Ids are matched ignoring case, so every entry that shares the selected id is
            // removed.
            snapshot.Queries.RemoveAll(x => string.Equals(x.Id, selected.Id, StringComparison.OrdinalIgnoreCase));
            QuerySessionStorage.SaveWithoutMerge(snapshot);

            LoadHistory();
        }

        private void BtnClearClosed_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Delete all closed query history records?",
                "selreLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            var snapshot = QuerySessionStorage.Load();
            if (snapshot?.Queries == null)
                return;

            // Only entries still marked open are kept.
            snapshot.Queries.RemoveAll(x => !x.IsOpen);
            QuerySessionStorage.SaveWithoutMerge(snapshot);

            LoadHistory();
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Delete all query history records?",
                "selreLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            var snapshot = QuerySessionStorage.Load();
            if (snapshot?.Queries == null)
                return;

            // Every record is dropped, open ones included, before the empty list is saved.
            snapshot.Queries.Clear();
            QuerySessionStorage.SaveWithoutMerge(snapshot);

            LoadHistory();
        }
    }
}
