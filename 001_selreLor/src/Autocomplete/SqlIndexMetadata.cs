/*
 * Describes one index for DDL output: its flags, optional filter text and its columns. Each column
 * records its sort direction, whether it is an INCLUDE column, and the two ordinals that
 * SqlDefinitionBuilder sorts key and included columns by.
 */
using System.Collections.Generic;

namespace selreLor.Autocomplete
{
    internal sealed class SqlIndexMetadata
    {
        public string IndexName { get; set; }

        public bool IsUnique { get; set; }

        public bool IsClustered { get; set; }

        public bool IsFiltered { get; set; }

        public string FilterDefinition { get; set; }

        public List<SqlIndexColumnMetadata> Columns { get; set; } =
            new List<SqlIndexColumnMetadata>();
    }

    internal sealed class SqlIndexColumnMetadata
    {
        public string ColumnName { get; set; }

        public bool IsDescending { get; set; }

        public bool IsIncluded { get; set; }

        public int KeyOrdinal { get; set; }

        public int IndexColumnId { get; set; }
    }
}
