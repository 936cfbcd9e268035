/*
 * Plain holder for one document's recorded connection, filled by QueryConnectionCache.Set.
 */
namespace selreLor.Session
{
    internal sealed class QueryConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public int AuthenticationType { get; set; }
        public string UserName { get; set; }
    }
}
