/*
 * Associates each open document with an id string, keyed by full path or name and compared
 * case-insensitively. Set ignores null documents and blank ids. A document whose key cannot be
 * read is treated as absent by Set, Get and Remove.
 */
using System;
using System.Collections.Generic;

using EnvDTE;

namespace selreLor.Session
{
    internal static class QuerySessionDocumentCache
    {
        private static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

        public static void Set(Document document, string id)
        {
            if (document == null ||
                string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            string key = GetKey(document);

            if (string.IsNullOrWhiteSpace(key))
                return;

            _cache[key] = id;
        }

        public static string Get(Document document)
        {
            if (document == null)
                return null;

            string key = GetKey(document);

            if (string.IsNullOrWhiteSpace(key))
                return null;

            // Null for a document never given an id, and CreateSnapshot passes that null on as the
            // item's Id.
            string id;
            return _cache.TryGetValue(
                key,
                out id)
                ? id
                : null;
        }

        public static void Remove(Document document)
        {
            if (document == null)
                return;

            string key = GetKey(document);

            if (string.IsNullOrWhiteSpace(key))
                return;

            _cache.Remove(key);
        }

        /// <summary>
        /// Unlike QueryConnectionCache.GetKey, this catches a failure reading either FullName or
        /// Name. It returns null when both are blank or throw.
        /// </summary>
        private static string GetKey(Document document)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(document.FullName))
                    return document.FullName;

                if (!string.IsNullOrWhiteSpace(document.Name))
                    return document.Name;
            }
            catch
            {
            }

            return null;
        }
    }
}
