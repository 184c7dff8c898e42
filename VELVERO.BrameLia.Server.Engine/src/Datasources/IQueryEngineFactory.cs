using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IQueryEngineFactory
    {
        /// <summary>
        /// Gets the specified datasource type.
        /// </summary>
        /// <param name="datasource">The datasource</param>
        /// <param name="query">The query.</param>
        /// <returns>IQueryEngine.</returns>
        IQueryEngine Get(Datasource datasource, string query);
    }
}
