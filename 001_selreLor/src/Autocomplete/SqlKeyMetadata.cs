/*
 * Describes a key constraint by name, whether it is a primary key or unique and whether it is
 * clustered, with its column names in a list that starts empty.
 */
using System.Collections.Generic;

namespace selreLor.Autocomplete
{
    internal sealed class SqlKeyMetadata
    {
        public string ConstraintName { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsUnique { get; set; }

        public bool IsClustered { get; set; }

        public List<string> Columns { get; set; } = new List<string>();
    }
}
