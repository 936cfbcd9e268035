/*
 * Holds one Database Object Search row: the matching object, a snippet around the match, and its
 * full definition.
 */
namespace selreLor.Search.DatabaseObjectSearch
{
    internal sealed class DatabaseObjectSearchResult
    {
        public string ObjectType { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string MatchText { get; set; }

        public string Definition { get; set; }
    }
}
