/*
 * Holds one foreign key: its name, its owning and referenced tables, and the column names, with
 * Columns and ReferencedColumns paired by position and starting empty so rows can be appended.
 */
using System.Collections.Generic;

namespace selreLor.Autocomplete
{
    internal sealed class SqlForeignKeyMetadata
    {
        public string ForeignKeyName { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string ReferencedSchemaName { get; set; }

        public string ReferencedObjectName { get; set; }

        public List<string> Columns { get; set; } = new List<string>();

        public List<string> ReferencedColumns { get; set; } = new List<string>();
    }
}
