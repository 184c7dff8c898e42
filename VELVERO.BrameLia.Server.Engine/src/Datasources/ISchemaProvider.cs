using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Schema;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface ISchemaProvider
    {
        /// <summary>
        /// Gets the catalog schema asynchronous.
        /// </summary>
        /// <param name="datasource">The Datasource.</param>
        /// <param name="includes"></param>
        /// <param name="excludes"></param>
        /// <returns>Task&lt;Catalog&gt;.</returns>
        Task<Catalog> GetCatalogSchemaAsync(Datasource datasource, List<string> includes = null, List<string> excludes = null);
    }
}
