/*
 * Builds a SQL Server connection string that always requests an encrypted connection with
 * certificate validation, US English as the session language and a minimum pool size of one. An
 * empty user name, or one containing a backslash, switches to Windows integrated security. Any
 * other name is set as a SQL login together with the password.
 */
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.FSharp.Core;

namespace Mellaria.SAF.SAFSQLClient
{
    public static class Connection
    {
        public static string setConnection(
            string appName,
            string srvName,
            string dataName,
            string user,
            string pwd)
        {
            // A minimum of one keeps a pooled connection alive for each distinct connection string
            // once it has been opened.
            const int DEFAULT_POOL_MIN = 1;
            var connBuilder = new SqlConnectionStringBuilder
            {
                DataSource = srvName,
                InitialCatalog = dataName,
                ApplicationName = appName,
                CurrentLanguage = "us_english",
                           
                // force encrypt connection and validate cert
                Encrypt = true,
                TrustServerCertificate = false,
                MinPoolSize = DEFAULT_POOL_MIN
            };

            if (string.IsNullOrEmpty(user) || Helpers.op_AtEquals(user, '\\') )
                connBuilder.IntegratedSecurity = true;
            else
            {
                connBuilder.UserID = user;
                connBuilder.Password = pwd;
            }

            return connBuilder.ConnectionString;
        }
    }
}
