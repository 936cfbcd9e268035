/*
 * Reads the connection info of the active SQL editor window on the UI thread and walks the keys of
 * its advanced connection options. It returns early when there is no script factory, no active
 * connection info, or no UI connection info.
 */
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio.Shell;

namespace selreLor
{
    internal static class DebugConnectionHelper
    {
        public static void DumpActiveConnection()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var info = ServiceCache.ScriptFactory?.CurrentlyActiveWndConnectionInfo;
            if (info == null) return;

            var ui = info.UIConnectionInfo;
            if (ui == null) return;

            if (ui.AdvancedOptions != null)
            {
                foreach (var key in ui.AdvancedOptions.AllKeys)
                {
                }
            }
        }
    }
}
