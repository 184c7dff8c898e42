/*
 * Masks the password in a datasource's connection string on a background task, rebuilding
 * ConnectionString from the space-separated key=value pairs of ConnectionStringProtected and
 * replacing any passwd value with asterisks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Datasources.SAP
{
    public class SapDatasourceHelper : IDatasourceHelper
    {
        /// <summary>
        /// Wipe the password from the connectionstring.
        /// </summary>
        public Task<Domain.Datasource> WipeConnectionStringAsync(Domain.Datasource datasource)
        {
            // The same instance is mutated and returned; a null datasource or an empty protected
            // string leaves everything unchanged.
            return Task<Domain.Datasource>.Factory.StartNew(() =>
            {
                if (datasource != null)
                {
                    var connectionString = datasource.ConnectionStringProtected;

                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        datasource.ConnectionString = "";

                        // Pairs are separated by single spaces; tokens without '=' are not copied
                        // into the rebuilt string.
                        foreach (var keyValueString in connectionString.Split(' '))
                        {
                            if (keyValueString.Trim().Length > 0 && keyValueString.Contains("="))
                            {
                                // Splitting at the first '=' only keeps values that contain '=':
                                // PASSWD=a=b gives key PASSWD and value a=b, which is then masked.
                                var keyValue = keyValueString.Trim().Split(new[] { '=' }, 2);

                                string key =keyValue[0];
                                string value = keyValue[1];

                                if (key.Equals("passwd", StringComparison.InvariantCultureIgnoreCase))
                                    value = "*******";

                                // IMPORTANT: Append the password wiped connectionstring to avoid any leaks!
                                datasource.ConnectionString += key + "=" + value + " ";
                            }
                        }

                        // Removes the trailing space left by the last appended pair, e.g.
                        // "ASHOST=h PASSWD=******* " becomes "ASHOST=h PASSWD=*******".
                        datasource.ConnectionString = datasource.ConnectionString.Trim();
                    }
                }

                return datasource;
            });
        }
    }
}
