/*
 * Text-file datasources have nothing to wipe, so the datasource is handed back unchanged from a
 * started task.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Textfile
{
    public class TextfileDatasourceHelper : IDatasourceHelper
    {
        public Task<Datasource> WipeConnectionStringAsync(Datasource datasource)
        {
          return Task.Factory.StartNew(()=> { return datasource; });
        }
    }
}
