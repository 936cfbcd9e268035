/*
 * A plain settings container with one property per option, plus the list of SnippetSetting
 * entries. Every flag defaults to true, QueryHistoryRetentionDays defaults to 90, and Snippets
 * starts as an empty list rather than null.
 */
using System.Collections.Generic;

namespace selreLor.Settings
{
    internal sealed class SelreLorSettings
    {
        public List<SnippetSetting> Snippets { get; set; } = new List<SnippetSetting>();
        public bool EnableCompanyDefinitionHeader { get; set; } = true;
        public bool ForceTrustServerCertificateForSessionRestore { get; set; } = true;
        public bool EnableInsertExpansion { get; set; } = true;
        public bool EnableAutocomplete { get; set; } = true;
        public bool ShowQuickDefinitionPreview { get; set; } = true;
        public bool EnableQuerySession { get; set; } = true;
        public int QueryHistoryRetentionDays { get; set; } = 90;
        public bool ConfirmDangerousQueries { get; set; } = true;
    }
}
