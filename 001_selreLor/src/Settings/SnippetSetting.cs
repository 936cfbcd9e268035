/*
 * One snippet: its shortcut, inserted text, caret offset and an enabled flag that defaults to
 * true.
 */
namespace selreLor.Settings
{
    internal sealed class SnippetSetting
    {
        public string Shortcut { get; set; }
        public string Text { get; set; }
        public int CursorOffset { get; set; }
        public bool IsEnabled { get; set; } = true;
    }
}
