/*
 * Holds one table or view named in a query, with optional schema and alias. FullName gives
 * "dbo.Orders" when a schema is set, else just "Orders".
 */
namespace selreLor.Autocomplete
{
    internal sealed class SqlTableReference
    {
        public string SchemaName { get; set; }
        public string ObjectName { get; set; }
        public string Alias { get; set; }
        public string AliasText { get; set; }

        public string FullName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SchemaName))
                {
                    return ObjectName;
                }

                return SchemaName + "." + ObjectName;
            }
        }
    }
}
