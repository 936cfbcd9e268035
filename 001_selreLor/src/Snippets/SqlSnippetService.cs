/*
 * Resolves a typed shortcut into a SqlSnippet for SnippetCommand. TryGetSnippet searches
 * SettingsService.Current.Snippets for the first enabled entry whose shortcut matches, ignoring
 * case, so among duplicates the earlier entry wins. A '|' in the entry's text marks the caret: the
 * first one is removed and its index becomes CursorPosition. Without a marker, the entry's
 * CursorOffset is carried over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selreLor.Settings;

namespace selreLor.Snippets
{
    internal static class SqlSnippetService
    {
        private static readonly Dictionary<string, SqlSnippet> Snippets =
    new Dictionary<string, SqlSnippet>(StringComparer.OrdinalIgnoreCase)
    {
         ["dc"] = new SqlSnippet("DECLARE "),
        ["nl"] = new SqlSnippet("(NOLOCK) "),
        ["sel"] = new SqlSnippet("SELECT *"),
        ["top"] = new SqlSnippet("TOP "),
        ["ssf"] = new SqlSnippet("SELECT * FROM "),
        ["del"] = new SqlSnippet("DELETE FROM "),
        ["upd"] = new SqlSnippet("UPDATE  \r\nSET "),
        ["trn"] = new SqlSnippet("TRUNCATE TABLE "),
        ["ins"] = new SqlSnippet("INSERT INTO ()\r\nVALUES ();", cursorOffset: -14),
        ["wh"] = new SqlSnippet("WHERE "),
        ["frm"] = new SqlSnippet("FROM "),
        ["jl"] = new SqlSnippet("JOIN "),
        ["lj"] = new SqlSnippet("LEFT JOIN "),
        ["rj"] = new SqlSnippet("RIGHT JOIN "),
         ["fj"] = new SqlSnippet("FULL JOIN "),
        ["ij"] = new SqlSnippet("INNER JOIN "),
        ["on"] = new SqlSnippet("ON "),
        ["ob"] = new SqlSnippet("ORDER BY "),
        ["gb"] = new SqlSnippet("GROUP BY "),
        ["hv"] = new SqlSnippet("HAVING "),
        ["in"] = new SqlSnippet("IN () ", cursorOffset: -2),
        ["wh1"] = new SqlSnippet("WHERE 1 = 1 ")
    };

        public static bool TryGetSnippet(string shortcut, out SqlSnippet snippet)
        {
            snippet = null;

            // A null or blank shortcut never matches.
            if (string.IsNullOrWhiteSpace(shortcut))
                return false;

            var settingsSnippet = SettingsService.Current.Snippets
                .FirstOrDefault(x => x.IsEnabled && string.Equals(x.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase));

            if (settingsSnippet == null)
                return false;

            // A null Text becomes an empty snippet, so a matching entry still returns true and
            // inserts nothing.
            var text = settingsSnippet.Text ?? string.Empty;
            var cursorIndex = text.IndexOf('|');

            // Only the first '|' is treated as a marker. For 'SELECT | FROM t', the snippet text
            // is 'SELECT  FROM t' with CursorPosition 7, and any CursorOffset from settings is
            // dropped.
            if (cursorIndex >= 0)
            {
                var insert = text.Remove(cursorIndex, 1);
                snippet = new SqlSnippet(insert, 0, cursorIndex);
                return true;
            }

            snippet = new SqlSnippet(text, settingsSnippet.CursorOffset);
            return true;
        }

        /// <summary>
        /// Returns the marker's distance from the end as a negative offset. 'IN (|) ' has length 7
        /// and marker index 4, so 4 - 7 + 1 = -2, the offset that fits 'IN () '.
        /// </summary>
        private static int CalculateCursorOffset(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            var cursorMarkerIndex = text.IndexOf('|');
            if (cursorMarkerIndex < 0)
                return 0;

            return cursorMarkerIndex - text.Length + 1;
        }

        private static string RemoveCursorMarker(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var index = text.IndexOf('|');
            if (index < 0)
                return text;

            return text.Remove(index, 1);
        }
    }
}
