using System;
using Autofac;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public class DatasourceHelperFactory : IDatasourceHelperFactory
    {
        private readonly ILifetimeScope lifetimeScope;

        public DatasourceHelperFactory(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public IDatasourceHelper Get(Datasource datasource)
        {
            IDatasourceHelper result = null;
            switch (datasource.Type)
            {
                case DatasourceType.BrameLia: // BrameLia
                case DatasourceType.SqlServer: // SqlServer
                case DatasourceType.OleDb: // OleDb
                case DatasourceType.Erp: // Erp
                case DatasourceType.Excel: // Excel
                case DatasourceType.Odbc: // Odbc
                case DatasourceType.Teradata: // Teradata
                case DatasourceType.Sqlite: // Sqlite
                    result = lifetimeScope.ResolveKeyed<IDatasourceHelper>(datasource.Type);
                    if (result == null)
                    {
                        throw new ApplicationException("Cannot find an IDatasourceHelper-implementation for the DatasourceTyp '" + datasource.Type.ToString() + "'!");
                    }

                    break;
            }
            return result;
        }
    }
}
