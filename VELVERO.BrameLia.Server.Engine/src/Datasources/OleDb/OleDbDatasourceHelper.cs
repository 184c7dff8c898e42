using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb
{
    /// <summary>
    /// A class implementing methods for OleDb-datasource-objects.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.IDatasourceHelper" />
    public class OledbDatasourceHelper : IDatasourceHelper
    {
        /// <summary>
        /// Substitutes the ConnectionStringProtected of a datasource with a ConnectionString that has masked passwords.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <returns>
        /// The provided datasource with a modified ConnectionString.
        /// </returns>
        public Task<Datasource> WipeConnectionStringAsync(Datasource datasource)
        {
            return Task.Factory.StartNew(() =>
            {
                // List of keyword that users want to hide
                var hiddenKeywords = new List<String>()
                {
                    "pwd",
                    "password",
                    "pass",
                    "passwd"
                };

                // Some quick validation!
                if (datasource != null)
                {
                    String connectionString = datasource.ConnectionStringProtected;
                    if (!String.IsNullOrEmpty(connectionString))
                    {
                        datasource.ConnectionString = "";

                        // Token can contains pairs of keyword-value: Server=DBServer
                        foreach (String token in connectionString.Split(';'))
                        {
                            // Be sure the part is not empty and contains a '=' !
                            if (token.Trim().Length > 0 && token.Contains("="))
                            {
                                String[] pair = token.Trim().Split(new[] { '=' }, 2);
                                String keyword = pair[0];
                                String value = pair[1];

                                // If the keyword is on the hidden list, hide it!
                                if (hiddenKeywords.Contains(keyword.Trim().ToLower()))
                                {
                                    value = "*******";
                                }
                                datasource.ConnectionString += $"{keyword}={value}; ";
                            }
                        }
                        // Remove the trailing whitespace
                        datasource.ConnectionString = datasource.ConnectionString.Trim();
                    }
                }

                return datasource;
            });
        }
    }
}
