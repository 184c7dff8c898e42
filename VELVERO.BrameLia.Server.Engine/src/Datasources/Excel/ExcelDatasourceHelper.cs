/*
 * Returns the given datasource unchanged from a task started on the task factory, so no part of
 * its connection string is masked here.
 */
using System.Threading.Tasks;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Engine.Datasources;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Excel
{
    public class ExcelDatasourceHelper : IDatasourceHelper
    {
        public Task<VELVERO.BrameLia.Server.Domain.Datasource> WipeConnectionStringAsync(VELVERO.BrameLia.Server.Domain.Datasource datasource)
        {
            return Task.Factory.StartNew(() =>
            {
                return datasource;
            });
        }
    }
}
