/*
 * Round-trips the options through SettingsService and checks the defaults it falls back to when
 * the file is absent or not valid JSON.
 */
using System.IO;
using System.Linq;
using selreLor.Settings;
using selreLor.Snippets;
using Xunit;

namespace selreLor.Tests.Settings
{
    /// <summary>The options pages' settings, stored under the temporary data folder.</summary>
    public class SettingsTests
    {
        [Fact]
        public void OptionsAreSavedAndLoadedBackAndAMissingOrBrokenFileGivesDefaults()
        {
            var file = SettingsStorage.SettingsFilePath;
            Assert.StartsWith(TestDataFolder.Path, file);

            try
            {
                File.Delete(file);
                SettingsService.Reload();
                // Defaults: 90 days of query history and a built-in snippet with the shortcut ssf.
                Assert.Equal(90, SettingsService.Current.QueryHistoryRetentionDays);
                Assert.Contains(SettingsService.Current.Snippets, x => x.Shortcut == "ssf");

                SettingsService.Current.QueryHistoryRetentionDays = 7;
                SettingsService.Current.Snippets.Add(new SnippetSetting { Shortcut = "cnt", Text = "SELECT COUNT(|) ", IsEnabled = true });
                SettingsService.Save();
                SettingsService.Reload();

                Assert.Equal(7, SettingsService.Current.QueryHistoryRetentionDays);
                Assert.True(SqlSnippetService.TryGetSnippet("cnt", out var snippet));
                // The | in a snippet marks the caret: it is taken out of the text and its index,
                // 13 in "SELECT COUNT(|) ", becomes CursorPosition.
                Assert.Equal("SELECT COUNT() ", snippet.Text);
                Assert.Equal(13, snippet.CursorPosition);

                // A file that cannot be parsed gives the defaults again instead of failing.
                File.WriteAllText(file, "{ not json");
                SettingsService.Reload();
                Assert.Equal(90, SettingsService.Current.QueryHistoryRetentionDays);
            }
            finally
            {
                // The file is removed and the settings reloaded so later tests start from
                // defaults.
                File.Delete(file);
                SettingsService.Reload();
            }
        }
    }
}
