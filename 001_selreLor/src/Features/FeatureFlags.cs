/*
 * Exposes on/off switches for optional behaviour. Three are fixed values and the other four read
 * `SettingsService.Current` on every access, so each read reflects whatever settings object is
 * current at that moment.
 */
using selreLor.Settings;

namespace selreLor.Features
{
    internal static class FeatureFlags
    {
        public const bool EnableAutocomplete = true;

        // 1.0.x user-visible features
        public static bool ShowTestCommands => false;
        public static bool EnableUserAuthorization => true;
        public static bool EnableCompanyDefinitionHeader => SettingsService.Current.EnableCompanyDefinitionHeader;
        public static bool ForceTrustServerCertificateForSessionRestore => SettingsService.Current.ForceTrustServerCertificateForSessionRestore;
        public static bool EnableInsertExpansion => SettingsService.Current.EnableInsertExpansion;
        public static bool EnableQuerySession => SettingsService.Current.EnableQuerySession;
    }
}
