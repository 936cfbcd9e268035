/*
 * Builds a snapshot of every open SQL editor, holding its text, caret position, recorded
 * connection, id and whether a real file backs it. For each document it reads the whole text
 * buffer through edit points and takes the connection from QueryConnectionCache. For the active
 * window with no recorded connection, it first asks the live connection service and stores that
 * answer in the cache. The methods that touch DTE assert that they run on the UI thread.
 */
using System;
using System.IO;

using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Session
{
    internal sealed class QuerySessionManager
    {
        private readonly DTE _dte;

        public QuerySessionManager(DTE dte)
        {
            _dte = dte;
        }

        public QuerySessionSnapshot CreateSnapshot()
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateSnapshot");

            var session = new QuerySessionSnapshot
            {
                SavedAt = DateTime.Now
            };

            // Without a document collection the snapshot still comes back, with a SavedAt stamp
            // and no queries.
            if (_dte?.Documents == null)
                return session;

            Document activeDocument = _dte.ActiveDocument;

            foreach (Document document in _dte.Documents)
            {
                try
                {
                    if (!IsSqlDocument(document))
                        continue;

                    var textDocument =
                        document.Object("TextDocument") as TextDocument;

                    if (textDocument == null)
                        continue;

                    // The text from StartPoint to EndPoint is the whole editor buffer, including
                    // unsaved edits, not the file on disk.
                    EditPoint start = textDocument.StartPoint.CreateEditPoint();
                    EditPoint end = textDocument.EndPoint.CreateEditPoint();

                    string sqlText = start.GetText(end);

                    int caretLine = 1;
                    int caretColumn = 1;

                    var selection = document.Selection as TextSelection;

                    if (selection != null)
                    {
                        caretLine = selection.ActivePoint.Line;
                        caretColumn = selection.ActivePoint.LineCharOffset;
                    }

                    var connection =
                        QueryConnectionCache.Get(document);

                    // The live lookup is made only for the active document, so caching its answer
                    // lets later snapshots keep the connection after another window becomes
                    // active.
                    if (document == activeDocument && connection == null)
                    {
                        var live = selreLor.Metadata.SsmsConnectionService.GetActiveConnection();

                        if (live != null)
                        {
                            // The authentication type and user name are kept too, so a SQL
                            // login window is restored as one.
                            QueryConnectionCache.Set(
                                document,
                                live.ServerName,
                                live.DatabaseName,
                                live.AuthenticationType,
                                live.UserName);

                            connection = QueryConnectionCache.Get(document);
                        }
                    }

                    string filePath = null;
                    bool isFileBacked = false;

                    try
                    {
                        string fullName = document.FullName;

                        if (!string.IsNullOrWhiteSpace(fullName) && File.Exists(fullName))
                        {
                            string tempPath = Path.GetTempPath();

                            // A file under the temp folder does not count as file-backed, so a
                            // path like %TEMP%\Query1.sql gets FilePath null and IsFileBacked
                            // false. A path that does not exist on disk is treated the same way.
                            if (!fullName.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
                            {
                                filePath = fullName;
                                isFileBacked = true;
                            }
                        }
                    }
                    catch
                    {
                    }

                    var id = QuerySessionDocumentCache.Get(document);

                    // Items are stamped open with local time and ClosedAt stays null;
                    // AuthenticationType falls back to 0 when no connection was recorded.
                    session.Queries.Add(new QuerySessionItem
                    {
                        Id = id,
                        DocumentName = document.Name,
                        FilePath = filePath,
                        IsFileBacked = isFileBacked,
                        SqlText = sqlText,
                        ServerName = connection?.ServerName,
                        DatabaseName = connection?.DatabaseName,
                        AuthenticationType = connection?.AuthenticationType ?? 0,
                        UserName = connection?.UserName,
                        CaretLine = caretLine,
                        CaretColumn = caretColumn,
                        IsOpen = true,
                        LastUpdatedAt = DateTime.Now
                    });
                }
                catch
                {
                    // Не даём одному вкладке сломать сохранение всей сессии.
                }
            }

            return session;
        }

        /// <summary>
        /// Unlike the auto-saver, this writes the snapshot even when it holds no queries.
        /// </summary>
        public void SaveSnapshot()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SaveSnapshot");

            var session = CreateSnapshot();
            QuerySessionStorage.Save(session);
        }

        /// <summary>
        /// A .sql name is enough. Otherwise the editor language must equal SQL, ignoring case, and
        /// any exception while reading the language counts as not SQL.
        /// </summary>
        private static bool IsSqlDocument(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread("IsSqlDocument");

            if (document == null)
                return false;

            if ((document.Name ?? string.Empty)
                .EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                return string.Equals(
                    document.Language,
                    "SQL",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
