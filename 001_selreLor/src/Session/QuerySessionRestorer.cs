/*
 * Reopens the query windows recorded in the saved session. RestoreAsync loads the snapshot once
 * and goes through each entry still marked open. It reopens the entry's file from disk, or else
 * creates a new SQL script with the saved connection. The newly active document is then tagged
 * with the entry's Id and connection in the two caches, its text is replaced with the saved SQL,
 * and the caret is moved back. Everything after the thread switch runs on the UI thread, which the
 * helpers assert.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Session
{
    internal sealed class QuerySessionRestorer
    {
        private readonly AsyncPackage _package;
        private readonly DTE _dte;
        private bool _restored;

        public QuerySessionRestorer(AsyncPackage package, DTE dte)
        {
            _package = package;
            _dte = dte;
        }

        public async Task RestoreAsync()
        {
            if (_restored)
            {
                return;
            }

            // The flag is set before any awaiting or loading, so a later call returns at once even
            // if this restore finds nothing or fails partway.
            _restored = true;

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var snapshot = QuerySessionStorage.Load();
            // A missing or unreadable session file loads as null, so both cases end here.
            if (snapshot?.Queries == null || snapshot.Queries.Count == 0)
            {
                return;
            }

            foreach (var query in snapshot.Queries.Where(x => x.IsOpen))
            {
                try
                {
                    await RestoreQueryAsync(query);
                }
                catch
                {
                    // Skip failed queries and continue restoring the others.
                    // This keeps startup resilient if a SQL connection fails.
                }
            }
        }

        private async Task RestoreQueryAsync(QuerySessionItem query)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // A file-backed entry whose file is gone falls back to a new script, so its saved text
            // still comes back, just without the file link.
            if (!TryRestoreFileBackedQuery(query))
            {
                RestoreUnsavedQuery(query);
            }

            // Relies on the document just opened or created being the active one; the caches, text
            // and caret below are applied to it.
            var doc = _dte.ActiveDocument;
            if (doc == null)
            {
                return;
            }

            QuerySessionDocumentCache.Set(doc, query.Id);
            QueryConnectionCache.Set(doc, query.ServerName, query.DatabaseName, query.AuthenticationType, query.UserName);
            RestoreQueryText(doc, query);

            var selection = doc.Selection as EnvDTE.TextSelection;

            if (selection == null)
            {
                return;
            }

            RestoreCaret(selection, query);
        }

        private static void RestoreCaret(TextSelection selection, QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                int line = Math.Max(1, query.CaretLine);
                int column = Math.Max(1, query.CaretColumn);

                selection.GotoLine(line, false);
                selection.MoveToLineAndOffset(line, column, false);
            }
            catch
            {
                // Ignore caret restore errors.
            }
        }

        private void RestoreUnsavedQuery(QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // With no saved server the script opens without a connection.
            if (string.IsNullOrWhiteSpace(query.ServerName))
            {
                ScriptFactory.Instance.CreateNewBlankScript(ScriptType.Sql);
                return;
            }

            // The server type is a fixed Guid; the database, when saved, goes in as an advanced
            // option.
            var options = new UIConnectionInfo
            {
                ServerName = query.ServerName,
                ServerType = Guid.Parse("8c91a03d-f9b4-46c0-a305-b5dcc79ff907"),
                AuthenticationType = query.AuthenticationType,
                UserName = query.UserName
            };

            if (!string.IsNullOrWhiteSpace(query.DatabaseName))
            {
                options.AdvancedOptions.Set("DATABASE", query.DatabaseName);
            }

            // When this feature flag is on, the encryption and server certificate options are
            // added to each restored connection.
            if (Features.FeatureFlags.ForceTrustServerCertificateForSessionRestore)
            {
                options.AdvancedOptions.Set("ENCRYPT_CONNECTION", "True");
                options.AdvancedOptions.Set("TRUST_SERVER_CERTIFICATE", "True");
            }

            ScriptFactory.Instance.CreateNewBlankScript(ScriptType.Sql, options, (IDbConnection)null);
        }

        private bool TryRestoreFileBackedQuery(QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!query.IsFileBacked)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(query.FilePath))
            {
                return false;
            }

            if (!System.IO.File.Exists(query.FilePath))
            {
                return false;
            }

            _dte.ItemOperations.OpenFile(
                query.FilePath,
                EnvDTE.Constants.vsViewKindPrimary);

            return true;
        }

        private static void RestoreQueryText(EnvDTE.Document document, QuerySessionItem query)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var selection = document.Selection as EnvDTE.TextSelection;

            if (selection == null)
            {
                return;
            }

            var startPoint = selection.TopPoint.CreateEditPoint();
            startPoint.StartOfDocument();

            var endPoint = selection.BottomPoint.CreateEditPoint();
            endPoint.EndOfDocument();

            var existingText = startPoint.GetText(endPoint);
            // A null saved text counts as empty, so such an entry clears the document.
            var restoredText = query.SqlText ?? string.Empty;

            // Avoid replacing text if it already matches.
            if (string.Equals(existingText, restoredText, StringComparison.Ordinal))
            {
                return;
            }

            // The whole document, start to end, is replaced rather than just the current
            // selection.
            startPoint.Delete(endPoint);
            startPoint.Insert(restoredText);
        }
    }
}
