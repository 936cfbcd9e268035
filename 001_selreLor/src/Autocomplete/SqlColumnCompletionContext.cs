/*
 * Holds the alias before a dot and the partial column name after it.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlColumnCompletionContext
    {
        public string Alias { get; set; }

        public string Prefix { get; set; }

        public string StatementText { get; set; }
    }
}
