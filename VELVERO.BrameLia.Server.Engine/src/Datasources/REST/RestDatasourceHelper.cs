using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources.OleDb;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.REST
{
    /// <summary>
    /// A class implementing methods for REST-API datasource-objects.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.IDatasourceHelper" />
    public class RestDatasourceHelper : IDatasourceHelper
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
                return datasource;
            });
        }
    }
}
