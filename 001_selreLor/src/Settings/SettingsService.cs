/*
 * Holds the single in-memory settings object. It is loaded lazily from SettingsStorage on first
 * access, and defaults take its place when nothing usable is stored. Save writes whatever Current
 * holds, and Reload discards it and loads again. Callers change settings by mutating Current and
 * then calling Save, as the snippets page does.
 */
namespace selreLor.Settings
{
    internal static class SettingsService
    {
        private static readonly object _sync = new object();

        private static SelreLorSettings _current;

        public static SelreLorSettings Current
        {
            get
            {
                // Once settings exist they are returned without taking the lock; the null check is
                // repeated under the lock so that two first callers load only once.
                if (_current != null)
                    return _current;

                lock (_sync)
                {
                    if (_current == null)
                    {
                        // A missing, unreadable or unparsable file makes Load return null, and
                        // defaults are built instead; these defaults reach disk only when Save
                        // runs.
                        _current = SettingsStorage.Load()
                                   ?? CreateDefaultSettings();
                    }

                    return _current;
                }
            }
        }

        public static void Save()
        {
            // The lock is reentrant, so reading Current inside it, which may take the same lock to
            // load, does not deadlock on this thread.
            lock (_sync)
            {
                SettingsStorage.Save(Current);
            }
        }

        /// <summary>
        /// Replaces the object, so anyone still holding the earlier instance keeps its old values.
        /// </summary>
        public static void Reload()
        {
            lock (_sync)
            {
                _current = SettingsStorage.Load()
                           ?? CreateDefaultSettings();
            }
        }

        /// <summary>
        /// Fresh settings that contain only the built-in snippet list.
        /// </summary>
        private static SelreLorSettings CreateDefaultSettings()
        {
            var settings = new SelreLorSettings
            {
            };

            AddDefaultSnippets(settings);
            return settings;
        }

        /// <summary>
        /// Adds 22 enabled snippets with distinct shortcuts. Only ins and in carry a nonzero
        /// CursorOffset, and every other entry uses 0.
        /// </summary>
        private static void AddDefaultSnippets(
            SelreLorSettings settings)
        {
            // Most texts are verbatim literals ending in a space; sel is the one without a
            // trailing space.
            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "dc",
                Text = @"DECLARE ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "nl",
                Text = @"(NOLOCK) ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "sel",
                Text = @"SELECT *",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "top",
                Text = @"TOP ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "ssf",
                Text = @"SELECT * FROM ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "del",
                Text = @"DELETE FROM ",
                CursorOffset = 0,
                IsEnabled = true
            });

            // A regular, not verbatim, literal, so \r\n becomes a real line break between the
            // UPDATE and SET lines.
            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "upd",
                Text = "UPDATE  \r\nSET ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "trn",
                Text = @"TRUNCATE TABLE ",
                CursorOffset = 0,
                IsEnabled = true
            });

            // Also a regular literal, so the text spans two lines. It is one of only two entries
            // with a negative offset, and both texts contain an empty pair of parentheses.
            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "ins",
                Text = "INSERT INTO ()\r\nVALUES ();",
                CursorOffset = -14,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "wh",
                Text = @"WHERE ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "frm",
                Text = @"FROM ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "jl",
                Text = @"JOIN ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "lj",
                Text = @"LEFT JOIN ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "rj",
                Text = @"RIGHT JOIN ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "fj",
                Text = @"FULL JOIN ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "ij",
                Text = @"INNER JOIN ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "on",
                Text = @"ON ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "ob",
                Text = @"ORDER BY ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "gb",
                Text = @"GROUP BY ",
                CursorOffset = 0,
                IsEnabled = true
            });

            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "hv",
                Text = @"HAVING ",
                CursorOffset = 0,
                IsEnabled = true
            });

            // "IN () " is 6 characters long and is stored with an offset of -2.
            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "in",
                Text = @"IN () ",
                CursorOffset = -2,
                IsEnabled = true
            });

            // Distinct from wh, so both can exist together under the case-insensitive duplicate
            // check on the options page.
            settings.Snippets.Add(new SnippetSetting
            {
                Shortcut = "wh1",
                Text = @"WHERE 1 = 1 ",
                CursorOffset = 0,
                IsEnabled = true
            });
        }
    }
}
