// Stand-in for the SSMS VS-integration services (Microsoft.SqlServer.Management.UI.VSIntegration),
// part of the SSMS host, which no registry serves. Outside SSMS there is no query window: no window
// is active until a blank script is created, which then becomes the active window.
using System.Data;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static ScriptFactory ScriptFactory => ScriptFactory.Instance;
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public enum ScriptType
    {
        Sql
    }

    /// <summary>The connection of the active query window.</summary>
    public sealed class CurrentlyActiveWndConnectionInfo
    {
        public CurrentlyActiveWndConnectionInfo(UIConnectionInfo uiConnectionInfo)
        {
            UIConnectionInfo = uiConnectionInfo;
        }

        public UIConnectionInfo UIConnectionInfo { get; }
    }

    public sealed class ScriptFactory
    {
        public static ScriptFactory Instance { get; } = new ScriptFactory();

        /// <summary>Null while no query window is active.</summary>
        public CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; set; }

        public void CreateNewBlankScript(ScriptType scriptType)
        {
            CreateNewBlankScript(scriptType, null, null);
        }

        public void CreateNewBlankScript(ScriptType scriptType, UIConnectionInfo connectionInfo, IDbConnection connection)
        {
            CurrentlyActiveWndConnectionInfo = connectionInfo == null ? null : new CurrentlyActiveWndConnectionInfo(connectionInfo);
        }
    }
}
