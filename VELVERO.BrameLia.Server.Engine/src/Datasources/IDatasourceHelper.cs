/*
 * Contract that takes a datasource and asynchronously returns it with its connection string wiped.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IDatasourceHelper
    {
        Task<Datasource> WipeConnectionStringAsync(Datasource datasource);
    }
}
