/*
 * Holds the identifier being typed and the text from the last SELECT.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlAliasCompletionContext
    {
        public string Prefix { get; set; }

        public string StatementText { get; set; }
    }
}
