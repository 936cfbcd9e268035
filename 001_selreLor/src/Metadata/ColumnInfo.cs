/*
 * Holds one table column's name and its column_id, as filled by the metadata query.
 */
using System.Data.SqlClient;

namespace selreLor.Metadata
{
    internal sealed class ColumnInfo
    {
        public string Name { get; set; }

        public int Ordinal { get; set; }
    }
}
