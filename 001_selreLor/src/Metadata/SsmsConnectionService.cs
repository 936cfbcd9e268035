/*
 * Captures the server, database and login details of the SSMS query window that is currently
 * active. The result is an SsmsConnectionInfo, which the other metadata services use to open their
 * own connections.
 */
using System;
using System.Data.SqlClient;

namespace selreLor.Metadata
{
    internal sealed class SsmsConnectionInfo
    {
        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        /// <summary>
        /// The value is copied from SSMS as is. The connection code treats 1 as a login with user
        /// name and password, and any other value as integrated security.
        /// </summary>
        public int AuthenticationType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    internal static class SsmsConnectionService
    {
        /// <summary>
        /// Returns null when there is no script factory, no active window connection, or no UI
        /// connection info.
        /// </summary>
        public static SsmsConnectionInfo GetActiveConnection()
        {
            var current =
                Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache.ScriptFactory
                ?.CurrentlyActiveWndConnectionInfo;

            if (current == null)
            {
                return null;
            }

            var server = current.UIConnectionInfo;
            if (server == null)
            {
                return null;
            }

            string databaseName = null;

            try
            {
                // A missing key, or any exception while reading it, is swallowed. DatabaseName
                // then stays null, and callers must handle that.
                databaseName = Convert.ToString(
                    server.AdvancedOptions["DATABASE"]);
            }
            catch
            {
            }

            return new SsmsConnectionInfo
            {
                ServerName = server.ServerName,
                DatabaseName = databaseName,
                AuthenticationType = server.AuthenticationType,
                UserName = server.UserName,
                Password = server.Password
            };
        }
    }
}
