/*
 * Turns SSMS connection details into an unopened SqlConnection for a chosen database, which may
 * differ from the one recorded in the connection details.
 */
using System.Data.SqlClient;

namespace selreLor.Metadata
{
    internal static class SsmsSqlConnectionFactory
    {
        public static SqlConnection Create(
            SsmsConnectionInfo connectionInfo,
            string databaseName)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = connectionInfo.ServerName,
                InitialCatalog = databaseName,
                TrustServerCertificate = true,
                ApplicationName = "selreLor"
            };

            // An AuthenticationType of 1 sends the stored user name and password. Any other value
            // uses Windows integrated security.
            if (connectionInfo.AuthenticationType == 1)
            {
                builder.IntegratedSecurity = false;
                builder.UserID = connectionInfo.UserName;
                builder.Password = connectionInfo.Password;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            // The connection is returned unopened. The caller opens it and owns its disposal.
            return new SqlConnection(builder.ConnectionString);
        }
    }
}
