/*
 * Holds what the INSERT parser extracts: the target names without brackets, the partial column
 * being typed and the columns already listed.
 */
using System.Collections.Generic;

namespace selreLor.Autocomplete
{
    internal sealed class SqlInsertColumnCompletionContext
    {
        public string DatabaseName { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string Prefix { get; set; }

        public List<string> UsedColumns { get; set; } = new List<string>();
    }
}
