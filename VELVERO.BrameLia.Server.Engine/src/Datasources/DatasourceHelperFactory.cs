/*
 * Resolves the IDatasourceHelper that Autofac has registered under a datasource's type as key, for
 * the eight datasource types listed in the switch. Any other type skips the switch and returns
 * null without resolving anything.
 */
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
                case DatasourceType.Rest: // Rest
                case DatasourceType.Dataverse: // Dataverse
                case DatasourceType.OleDb: // OleDb
                case DatasourceType.Sap: // Sap
                case DatasourceType.Excel: // Excel
                case DatasourceType.Odbc: // Odbc
                case DatasourceType.Teradata: // Teradata
                case DatasourceType.Textfile: // Textfile
                    // Autofac's ResolveKeyed throws ComponentNotRegisteredException when nothing
                    // is registered under this key, so that exception surfaces before the null
                    // check below.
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
