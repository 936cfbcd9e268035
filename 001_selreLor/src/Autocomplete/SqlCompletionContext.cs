/*
 * Holds the clause, optional schema, partial object name and raw object text.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlCompletionContext
    {
        public string Clause { get; set; }

        public string Schema { get; set; }

        public string Prefix { get; set; }

        public string SearchText { get; set; }
    }
}
