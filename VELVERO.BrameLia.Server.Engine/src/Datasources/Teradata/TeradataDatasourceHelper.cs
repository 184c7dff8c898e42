/*
 * Masks passwords in a datasource's connection string for display. It rebuilds ConnectionString
 * from ConnectionStringProtected and replaces the value of any password-like key with asterisks.
 * The work runs as a task started with Task.Factory.StartNew, and the same Datasource instance is
 * changed in place and returned; a null datasource comes back as null.
 */
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Teradata
{
    public class TeradataDatasourceHelper : IDatasourceHelper
    {
        public Task<Datasource> WipeConnectionStringAsync(Datasource datasource)
        {
            return Task.Factory.StartNew(() =>
            {
                // Key names that are masked, compared in lowercase.
                List<string> passwordCandidates = new List<string>() { "pwd", "password", "pass", "passwd" };

                if (datasource != null)
                {
                    string connStr = datasource.ConnectionStringProtected;
                    // If the protected string is null or empty, ConnectionString is left as it
                    // was.
                    if (!String.IsNullOrEmpty(connStr))
                    {
                        datasource.ConnectionString = "";
                        foreach (string s in connStr.Split(';'))
                        {
                            // Segments that are blank or have no '=' are dropped. Splitting with a
                            // limit of 2 keeps any further '=' in the value, so a=b=c gives key a
                            // and value b=c.
                            if (s.Trim().Length > 0 && s.Contains("="))
                            {
                                var kvp = s.Trim().Split(new[] { '=' }, 2);

                                String key = kvp[0].Trim();
                                String value = kvp[1];

                                // The key is trimmed and lowercased before the lookup, so PWD and
                                // Password both match; the value itself is kept untrimmed.
                                if (passwordCandidates.Contains(key.ToLower()))
                                    value = "*******";

                                datasource.ConnectionString += key + "=" + value + "; ";
                            }
                        }
                        // Each pair is appended with "; ", so Server=x;PWD=y becomes "Server=x;
                        // PWD=*******; " and the trim leaves the trailing ";".
                        datasource.ConnectionString = datasource.ConnectionString.Trim();
                    }
                }

                return datasource;
            });
        }
    }
}
