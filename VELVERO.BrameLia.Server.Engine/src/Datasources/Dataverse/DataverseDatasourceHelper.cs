/*
 * Masks the credential values in a dataverse datasource's protected JSON connection string and
 * stores the masked JSON in its ConnectionString, doing the work on a task started through
 * Task.Factory.StartNew.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Dataverse
{
    /// <summary>
    /// An implementation of the handling for dataverse datasource-connection-strings
    /// </summary>
    public class DataverseDatasourceHelper : IDatasourceHelper
    {
        public Task<Datasource> WipeConnectionStringAsync(Datasource datasource)
        {
            return Task.Factory.StartNew(() =>
            {

                // Only these five property names are masked, and they are matched
                // case-insensitively; any other property keeps its value.
                var relevantKeys = new List<string>
                {
                    "dataverseUsername",
                    "dataversePassword",
                    "dataverseTenantId",
                    "dataverseClientId",
                    "dataverseClientSecret",
                };

                // A null datasource is returned as is, so the task result is null.
                if (datasource != null)
                {
                    var protectedConnectionString = JObject.Parse(datasource.ConnectionStringProtected);
                    foreach (var key in relevantKeys)
                    {
                        // JSON object properties have unique names, so FirstOrDefault finds at
                        // most one property for each key.
                        var property = protectedConnectionString.OfType<JProperty>()
                            .Where(p => p.Name.Equals(key, System.StringComparison.InvariantCultureIgnoreCase))
                            .FirstOrDefault();
                        if (property != null && property.Value != null) property.Value = "*******";
                    }
                    string wipedConnectionString = protectedConnectionString.ToString();
                    // ConnectionStringProtected is only read, so the datasource keeps its unmasked
                    // protected value.
                    datasource.ConnectionString = wipedConnectionString;
                }

                return datasource;
            });
        }
    }
}
