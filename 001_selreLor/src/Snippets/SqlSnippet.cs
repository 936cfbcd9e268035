namespace selreLor.Snippets
{
    internal sealed class SqlSnippet
    {
        public string Text { get; }
        /// <summary>
        /// Negative values move the cursor left from the end of Text.
        /// </summary>
        public int CursorOffset { get; }  // cursor text sonunda kalır, sol ok ile konumlandırılır
        public int? CursorPosition { get; set; }  // | ile belirtilen konum

        public SqlSnippet(string text, int cursorOffset = 0, int? cursorPosition = null)
        {
            Text = text;
            CursorOffset = cursorOffset;
            CursorPosition = cursorPosition;
        }
    }
}
