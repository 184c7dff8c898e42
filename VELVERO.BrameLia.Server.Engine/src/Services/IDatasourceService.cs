/*
 * Declares datasource management: lookup by int id, name or global id, creation with or without a
 * global id, update, deletion that reports a bool, listing with includeDeleted false by default,
 * and a license check for each datasource type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface IDatasourceService
    {
        Task<Datasource> GetDatasourceByIdAsync(int datasourceId, bool throwOnError = true);
        Task<Datasource> GetDatasourceByNameAsync(string name, bool throwOnError = true);
        Task<Datasource> GetDatasourceByGlobalIdAsync(string globalId, bool throwOnError = true);
        /// <summary>
        /// properties maps each name to a Tuple of a value and a bool; the connection string and
        /// the properties both default to null.
        /// </summary>
        Task<Datasource> CreateDatasourceAsync(string name, string description, DatasourceType type, int dialectId, string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null);
        Task<Datasource> CreateDatasourceAsync(string globalId, string name, string description, DatasourceType type, int dialectId, string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null);
        Task<bool> DeleteDatasourceAsync(int datasourceId);
        Task<Datasource> UpdateDatasourceAsync(int datasourceId, string name, string description, DatasourceType type, int dialectId, string connectionString = null, Dictionary<string, Tuple<object, bool>> properties = null, string globalId = null);
        Task<List<Datasource>> GetAllDatasourcesAsync(bool includeDeleted = false);
        bool CheckDatasourceLicense(DatasourceType type, bool throwError = true);
    }
}
