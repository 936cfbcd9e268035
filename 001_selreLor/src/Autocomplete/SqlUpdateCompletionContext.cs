/*
 * Schema, object and partial column from UPDATE schema.object SET text.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlUpdateCompletionContext
    {
        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string Prefix { get; set; }
    }
}
