/*
 * Holds one column of a table or view as read from the SQL Server catalog views by
 * SqlColumnMetadataCache; the definition and constraint strings are null, and identity seed and
 * increment are 0, when the column has none.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlColumnMetadata
    {
        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string ColumnName { get; set; }

        public string DataType { get; set; }

        public int MaxLength { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public bool IsNullable { get; set; }

        public bool IsIdentity { get; set; }

        public int ColumnId { get; set; }

        public bool IsComputed { get; set; }

        public string ComputedDefinition { get; set; }

        public string DefaultDefinition { get; set; }

        public string DefaultConstraintName { get; set; }

        public bool IsPersisted { get; set; }

        public decimal IdentitySeed { get; set; }

        public decimal IdentityIncrement { get; set; }
    }
}
