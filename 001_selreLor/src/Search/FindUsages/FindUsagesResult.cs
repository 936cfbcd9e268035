/*
 * Holds one object that references the searched name, with whether it was found as a Dependency or
 * as Text.
 */
namespace selreLor.Search.FindUsages
{
    internal sealed class FindUsagesResult
    {
        public string ObjectType { get; set; }

        public string SchemaName { get; set; }

        public string ObjectName { get; set; }

        public string ReferenceType { get; set; }
    }
}
