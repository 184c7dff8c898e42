/*
 * Builds a display form of a datasource's connection string in which password-like values are
 * replaced by asterisks. The protected string is split on semicolons, and each key=value pair is
 * written out again with its value masked when the key matches one of four names. The result goes
 * into the ConnectionString property of the same object, which is then returned from a task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Odbc
{
    public class OdbcDatasourceHelper : IDatasourceHelper
    {
        public Task<Domain.Datasource> WipeConnectionStringAsync(Datasource datasource)
        {
            return Task.Factory.StartNew(() =>
            {
                var sensitiveParameter = new List<string> { "pwd", "password", "pass", "passwd" };
                if (datasource != null)
                {
                    var conStrOrg = datasource.ConnectionStringProtected;
                    if (!string.IsNullOrEmpty(conStrOrg))
                    {
                        // Cleared first because the loop below appends each pair to it.
                        datasource.ConnectionString = "";
                        var items = conStrOrg.Split(';');
                        foreach (var item in items)
                        {
                            // Blank segments and segments without '=' are dropped from the output.
                            if (item.Trim().Length > 0 && item.Contains("="))
                            {
                                // Splits on the first '=' only, so ' PWD = a=b' gives name 'PWD '
                                // and value ' a=b', which matches 'pwd' after trimming and
                                // lowering and is written as 'PWD =*******; '.
                                var temp = item.Trim().Split(new[] { '=' }, 2);
                                var propertyName = temp[0];
                                var propertyValue = temp[1];
                                if (sensitiveParameter.Contains(propertyName.Trim().ToLower()))
                                {
                                    propertyValue = "*******";
                                }
                                datasource.ConnectionString += propertyName + "=" + propertyValue + "; ";
                            }
                        }
                        // Removes the trailing space after the last '; ', leaving a final
                        // semicolon.
                        datasource.ConnectionString = datasource.ConnectionString.Trim();
                    }
                }
                return datasource;
            });
        }
    }
}
