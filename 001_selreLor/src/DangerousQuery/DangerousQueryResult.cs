/*
 * Holds what the analyzer found: whether a statement is flagged, its kind and the reason.
 */
namespace selreLor.DangerousQuery
{
    internal sealed class DangerousQueryResult
    {
        public bool IsDangerous { get; set; }

        public string StatementType { get; set; }

        public string Reason { get; set; }
    }
}
