/*
 * Describes one remembered equality between columns of two tables and how often it recurred. Left
 * and right match in either order when counted.
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlJoinHistoryRelation
    {
        public string LeftSchemaName { get; set; }

        public string LeftObjectName { get; set; }

        public string LeftColumnName { get; set; }

        public string RightSchemaName { get; set; }

        public string RightObjectName { get; set; }

        public string RightColumnName { get; set; }

        public int UsageCount { get; set; }
    }
}
