using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IDatasourceHelperFactory
    {
        /// <summary>
        /// Gets the specified data source.
        /// </summary>
        /// <param name="datasource">The data source.</param>
        /// <returns>IDataSourceHelper.</returns>
        IDatasourceHelper Get(Datasource datasource);
    }
}
