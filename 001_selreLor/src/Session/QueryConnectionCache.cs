/*
 * Remembers the server, database, authentication type and user name recorded for each open editor
 * document. Documents are keyed by full path or, failing that, by name. Set overwrites any earlier
 * entry for the same key, and Get returns null when nothing was recorded.
 */
using System;
using System.Collections.Generic;

namespace selreLor.Session
{
    internal static class QueryConnectionCache
    {
        /// <summary>
        /// Keys compare case-insensitively, so "C:\Q\a.sql" and "c:\q\A.SQL" share one entry;
        /// nothing in this class removes an entry.
        /// </summary>
        private static readonly Dictionary<string, QueryConnectionInfo> Cache =
            new Dictionary<string, QueryConnectionInfo>(
                StringComparer.OrdinalIgnoreCase);

        public static string GetKey(EnvDTE.Document document)
        {
            if (document == null)
                return null;

            // Any exception while reading FullName is swallowed and the name is used instead; a
            // throw from Name itself is not caught.
            try
            {
                if (!string.IsNullOrWhiteSpace(document.FullName))
                    return document.FullName;
            }
            catch
            {
            }

            return document.Name;
        }

        public static void Set(
            EnvDTE.Document document,
            string serverName,
            string databaseName,
            int authenticationType = 0,
            string userName = null)
        {
            string key = GetKey(document);

            // A null document gives a null key, so Set does nothing for it.
            if (string.IsNullOrWhiteSpace(key))
                return;

            Cache[key] = new QueryConnectionInfo
            {
                ServerName = serverName,
                DatabaseName = databaseName,
                AuthenticationType = authenticationType,
                UserName = userName
            };
        }

        public static QueryConnectionInfo Get(EnvDTE.Document document)
        {
            string key = GetKey(document);

            if (string.IsNullOrWhiteSpace(key))
                return null;

            QueryConnectionInfo connectionInfo;

            return Cache.TryGetValue(key, out connectionInfo)
                ? connectionInfo
                : null;
        }
    }
}
