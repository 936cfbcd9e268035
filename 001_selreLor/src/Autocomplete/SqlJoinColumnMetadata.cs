/*
 * Carries one table column: its schema, table, name and type name, and whether any primary-key or
 * unique index includes it.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlJoinColumnMetadata
    {
        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string ColumnName { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsUnique { get; set; }

        public string DataType { get; set; }
    }
}
