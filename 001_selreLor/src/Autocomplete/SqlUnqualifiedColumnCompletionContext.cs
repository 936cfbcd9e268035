/*
 * The identifier typed at the caret and the statement text it belongs to.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlUnqualifiedColumnCompletionContext
    {
        public string Prefix { get; set; }

        public string StatementText { get; set; }
    }
}
