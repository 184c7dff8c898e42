/*
 * Picks the ISchemaProvider registered in the Autofac scope under the given DatasourceType key. A
 * null resolution is turned into an ApplicationException that names the datasource type.
 */
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using System;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
	public class SchemaProviderFactory : ISchemaProviderFactory
	{
		readonly ILifetimeScope lifetimeScope;
		public SchemaProviderFactory(ILifetimeScope lifetimeScope)
		{
			this.lifetimeScope = lifetimeScope;
		}
		public ISchemaProvider Get(DatasourceType datasourceType)
		{
			var schemaProvider = lifetimeScope.ResolveKeyed<ISchemaProvider>(datasourceType);
			if (schemaProvider == null)
			{
				throw new ApplicationException("Cannot find an ISchemaProvider-implementation for the DatasourceTyp '" + datasourceType.ToString() + "'!");
			}
			return schemaProvider;
		}
	}
}
