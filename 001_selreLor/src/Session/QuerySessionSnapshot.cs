/*
 * Data shapes for a saved query session: the snapshot time plus one item per captured SQL
 * document, with its text, file, connection and caret.
 */
using System;
using System.Collections.Generic;

namespace selreLor.Session
{
    internal sealed class QuerySessionSnapshot
    {
        public DateTime SavedAt { get; set; }

        /// <summary>
        /// Starts as an empty list so CreateSnapshot can add items to it directly.
        /// </summary>
        public List<QuerySessionItem> Queries { get; set; }
            = new List<QuerySessionItem>();
    }

    internal sealed class QuerySessionItem
    {
        public string Id { get; set; }

        public string DocumentName { get; set; }
        /// <summary>
        /// Null unless IsFileBacked is true, because CreateSnapshot sets both together.
        /// </summary>
        public string FilePath { get; set; }
        public bool IsFileBacked { get; set; }
        public string SqlText { get; set; }

        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public int AuthenticationType { get; set; }
        public string UserName { get; set; }

        public int CaretLine { get; set; }
        public int CaretColumn { get; set; }

        public bool IsOpen { get; set; }
        public DateTime LastUpdatedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
    }
}
