using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface ISchemaProviderFactory
    {
        /// <summary>
        /// Gets the specified datasource type.
        /// </summary>
        /// <param name="datasourceType">Type of the datasource.</param>
        /// <returns>ISchemaProvider.</returns>
        ISchemaProvider Get(DatasourceType datasourceType);
    }
}
