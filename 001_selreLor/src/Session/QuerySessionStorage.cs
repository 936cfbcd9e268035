/*
 * Keeps the query session as one indented JSON file under the user's local application data
 * folder. Save merges the incoming snapshot with the file on disk. Entries matched by
 * FindCurrentQuery pass on their Id, unmatched ones are kept as closed history, and the result is
 * written through a temporary file. SaveWithoutMerge writes a snapshot as given, which
 * CleanupOldHistory needs so that entries it drops are not merged back. Load returns null for a
 * missing or unreadable file.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace selreLor.Session
{
    internal static class QuerySessionStorage
    {
        private static readonly string SessionDirectory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "selreLor",
                "Session");

        private static readonly string SessionFile =
            Path.Combine(SessionDirectory, "session.json");

        public static string SessionFilePath => SessionFile;

        public static void Save(QuerySessionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            Directory.CreateDirectory(SessionDirectory);

            // Load yields null both for no file and for a file that fails to read or parse; the
            // check below tells these apart.
            var existing = Load();

            // A file that is there but cannot be read is not overwritten, so its closed history
            // is not lost; the caller sees the failure.
            if (existing == null && File.Exists(SessionFile))
            {
                throw new IOException("Session file could not be read: " + SessionFile);
            }

            // Merging changes the caller's snapshot in place: it gains Ids and the closed entries
            // appended below.
            if (existing?.Queries != null)
            {
                foreach (var existingQuery in existing.Queries)
                {
                    var currentQuery = FindCurrentQuery(snapshot, existingQuery);

                    if (currentQuery != null)
                    {
                        if (string.IsNullOrWhiteSpace(currentQuery.Id))
                        {
                            currentQuery.Id = existingQuery.Id;
                        }

                        continue;
                    }

                    // An entry no longer present in the current snapshot was closed since the last
                    // save; its first ClosedAt is kept on later saves.
                    existingQuery.IsOpen = false;

                    if (!existingQuery.ClosedAt.HasValue)
                    {
                        existingQuery.ClosedAt = DateTime.Now;
                    }

                    snapshot.Queries.Add(existingQuery);
                }
            }

            foreach (var query in snapshot.Queries)
            {
                if (string.IsNullOrWhiteSpace(query.Id))
                {
                    query.Id = Guid.NewGuid().ToString();
                }

                // An entry that is open again after being closed loses its ClosedAt.
                if (query.IsOpen)
                {
                    query.ClosedAt = null;
                }
            }

            snapshot.SavedAt = DateTime.Now;

            var json = JsonConvert.SerializeObject(
                snapshot,
                Newtonsoft.Json.Formatting.Indented);

            // Writing a .tmp file first leaves the old session intact if the write fails. The old
            // file is deleted before the move because File.Move does not overwrite an existing
            // target.
            var tempFile = SessionFile + ".tmp";

            File.WriteAllText(tempFile, json);

            if (File.Exists(SessionFile))
            {
                File.Delete(SessionFile);
            }

            File.Move(tempFile, SessionFile);
        }

        public static void SaveWithoutMerge(QuerySessionSnapshot snapshot)
        {
            if (snapshot == null)
                return;

            Directory.CreateDirectory(SessionDirectory);

            // No merge here: entries absent from this snapshot are simply gone from the file, and
            // ClosedAt values are left as they are.
            foreach (var query in snapshot.Queries)
            {
                if (string.IsNullOrWhiteSpace(query.Id))
                {
                    query.Id = Guid.NewGuid().ToString();
                }
            }

            snapshot.SavedAt = DateTime.Now;

            var json = JsonConvert.SerializeObject(
                snapshot,
                Newtonsoft.Json.Formatting.Indented);

            var tempFile = SessionFile + ".tmp";

            File.WriteAllText(tempFile, json);

            if (File.Exists(SessionFile))
            {
                File.Delete(SessionFile);
            }

            File.Move(tempFile, SessionFile);
        }

        public static void CleanupOldHistory(int retentionDays)
        {
            // Zero or negative retention disables cleanup.
            if (retentionDays < 1)
            {
                return;
            }

            var snapshot = Load();

            if (snapshot?.Queries == null)
            {
                return;
            }

            // Open entries are always kept. With 30 days, an entry closed 40 days ago is removed,
            // one closed 10 days ago stays, and one with no ClosedAt is judged by LastUpdatedAt.
            var threshold = DateTime.Now.AddDays(-retentionDays);

            var removed = snapshot.Queries.RemoveAll(x =>
                !x.IsOpen &&
                (x.ClosedAt ?? x.LastUpdatedAt) < threshold);

            // If nothing was removed, the file is not rewritten.
            if (removed == 0)
            {
                return;
            }

            // Save would find the removed entries in the file, treat them as closed and append
            // them again.
            SaveWithoutMerge(snapshot);
        }

        /// <summary>
        /// Matching order is Id, then file path for file-backed queries, then document name for
        /// unsaved ones still open; a file-backed entry with no path match gets no name fallback.
        /// </summary>
        private static QuerySessionItem FindCurrentQuery(
            QuerySessionSnapshot snapshot,
            QuerySessionItem existingQuery)
        {
            if (snapshot?.Queries == null)
            {
                return null;
            }

            // Preferred match: stable identity.
            if (!string.IsNullOrWhiteSpace(existingQuery.Id))
            {
                // Ids, like the file paths below, are compared ignoring case, so C:\A.sql and
                // c:\a.sql match.
                var byId = snapshot.Queries.FirstOrDefault(x =>
                    string.Equals(
                        x.Id,
                        existingQuery.Id,
                        StringComparison.OrdinalIgnoreCase));

                if (byId != null)
                {
                    return byId;
                }
            }

            // Backup match: file path.
            if (existingQuery.IsFileBacked && !string.IsNullOrWhiteSpace(existingQuery.FilePath))
            {
                return snapshot.Queries.FirstOrDefault(x =>
                    x.IsFileBacked &&
                    !string.IsNullOrWhiteSpace(x.FilePath) &&
                    string.Equals(
                        x.FilePath,
                        existingQuery.FilePath,
                        StringComparison.OrdinalIgnoreCase));
            }

            // Unsaved query match: document name. SSMS reuses names such as SQLQuery1.sql, so a
            // closed entry is never matched by name and keeps its own Id and text.
            if (!existingQuery.IsOpen)
            {
                return null;
            }

            return snapshot.Queries.FirstOrDefault(x =>
                !x.IsFileBacked &&
                string.Equals(
                    x.DocumentName,
                    existingQuery.DocumentName,
                    StringComparison.OrdinalIgnoreCase));
        }

        public static QuerySessionSnapshot Load()
        {
            if (!File.Exists(SessionFile))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(SessionFile);

                return JsonConvert.DeserializeObject<QuerySessionSnapshot>(json);
            }
            catch
            {
                // Read and parse errors are not reported; callers only see null.
                return null;
            }
        }

        public static bool Exists()
        {
            return File.Exists(SessionFile);
        }
    }
}
