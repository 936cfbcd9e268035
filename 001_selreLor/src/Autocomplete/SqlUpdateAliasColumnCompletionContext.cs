/*
 * Target name, partial column after its dot, and the whole statement.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlUpdateAliasColumnCompletionContext
    {
        public string Alias { get; set; }

        public string Prefix { get; set; }

        public string StatementText { get; set; }
    }
}
