/*
 * Update target, optional dotted qualifier and the partial identifier at the text's end.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlUpdateSetContext
    {
        public string Target { get; set; }

        public string Prefix { get; set; }

        public bool HasQualifier { get; set; }

        public string Qualifier { get; set; }
    }
}
