/*
 * Shows the extension's options on a Visual Studio options dialog page and keeps them in step with
 * the shared settings object from SettingsService. Each time the page is activated, its properties
 * are reloaded from SettingsService.Current, so the values shown come from that object rather than
 * from the initializers here. On Apply the values are copied back, the retention days are clamped,
 * and SettingsService.Save is called. The snippet list in the settings is not shown on this page
 * and is left unchanged.
 */
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Settings
{
    internal sealed class GeneralOptionsPage : DialogPage
    {
        [Category("Open Definition")]
        [DisplayName("Company Definition Header")]
        [Description("Open Definition scriptlerinde şirket header bilgisini oluşturur.")]
        public bool EnableCompanyDefinitionHeader { get; set; }

        [Category("Autocomplete")]
        [DisplayName("Enable Autocomplete")]
        [Description("selreLor autocomplete özelliğini etkinleştirir.")]
        public bool EnableAutocomplete { get; set; } = true;

        [Category("Autocomplete")]
        [DisplayName("Quick Definition Preview")]
        [Description("Autocomplete önerilerinde hızlı definition önizlemesini gösterir.")]
        public bool ShowQuickDefinitionPreview { get; set; } = true;

        [Category("Connection")]
        [DisplayName("Trust Server Certificate")]
        [Description("Session restore sırasında Trust Server Certificate kullanır.")]
        public bool ForceTrustServerCertificateForSessionRestore { get; set; } = true;

        [Category("Session")]
        [DisplayName("Query Session Restore")]
        [Description("SSMS açılışında önceki açık query'leri geri yükler.")]
        public bool EnableQuerySession { get; set; }

        /// <summary>
        /// Must be at least 1. OnApply raises any smaller value to 1 before it is stored.
        /// </summary>
        [Category("Query History")]
        [DisplayName("Query History Retention Days")]
        [Description("Kapalı query geçmişinin kaç gün saklanacağını belirler.")]
        public int QueryHistoryRetentionDays { get; set; } = 90;

        [Category("Query Safety")]
        [DisplayName("Confirm Dangerous Queries")]
        [Description("DELETE/UPDATE without WHERE and TRUNCATE TABLE statements require confirmation before execution.")]
        public bool ConfirmDangerousQueries { get; set; } = true;

        [Category("Snippets")]
        [DisplayName("INSERT Expansion")]
        [Description("INSERT INTO Table<Tab> genişletmesini etkinleştirir.")]
        public bool EnableInsertExpansion { get; set; }

        /// <summary>
        /// Pulls every shown value from SettingsService.Current, overwriting what the page held.
        /// Only then does the base class continue activation.
        /// </summary>
        protected override void OnActivate(CancelEventArgs e)
        {
            var settings = SettingsService.Current;

            EnableCompanyDefinitionHeader = settings.EnableCompanyDefinitionHeader;
            ForceTrustServerCertificateForSessionRestore = settings.ForceTrustServerCertificateForSessionRestore;
            EnableInsertExpansion = settings.EnableInsertExpansion;
            EnableAutocomplete = settings.EnableAutocomplete;
            ShowQuickDefinitionPreview = settings.ShowQuickDefinitionPreview;
            EnableQuerySession = settings.EnableQuerySession;
            QueryHistoryRetentionDays = settings.QueryHistoryRetentionDays;
            ConfirmDangerousQueries = settings.ConfirmDangerousQueries;

            base.OnActivate(e);
        }

        /// <summary>
        /// Writes each page value into the shared settings object before calling Save, so the
        /// persisted state includes this Apply.
        /// </summary>
        protected override void OnApply(PageApplyEventArgs e)
        {
            var settings = SettingsService.Current;

            settings.EnableCompanyDefinitionHeader = EnableCompanyDefinitionHeader;
            settings.ForceTrustServerCertificateForSessionRestore = ForceTrustServerCertificateForSessionRestore;
            settings.EnableInsertExpansion = EnableInsertExpansion;
            settings.EnableAutocomplete = EnableAutocomplete;
            settings.ShowQuickDefinitionPreview = ShowQuickDefinitionPreview;
            settings.EnableQuerySession = EnableQuerySession;
            settings.ConfirmDangerousQueries = ConfirmDangerousQueries;
            // The clamp is applied to the page property itself, so the dialog and the stored value
            // agree. For example, 0 or -5 becomes 1, while 90 passes unchanged.
            if (QueryHistoryRetentionDays < 1)
                QueryHistoryRetentionDays = 1;
            settings.QueryHistoryRetentionDays = QueryHistoryRetentionDays;

            SettingsService.Save();

            base.OnApply(e);
        }
    }
}
