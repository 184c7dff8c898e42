/*
 * Declares instance access: lookup by id or name, listing, a settings update, and named parameters
 * for each instance, which are read, set with a type and an encryption flag, unset, and turned
 * into values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface IInstanceService
    {
        Task<Instance> GetInstanceAsync(int instanceId);
        Task<Instance> GetInstanceByNameAsync(string name);
        Task<List<Instance>> GetAllInstancesAsync();
        Task<Instance> UpdateInstanceSettings(Instance instance);
        Task<List<InstanceParameter>> GetInstanceParametersAsync(int instanceId);
        Task<InstanceParameter> GetInstanceParameterByNameAsync(int instanceId, string name);
        Task<InstanceParameter> SetInstanceParameterAsync(int instanceId, string name, object value, ParameterType type, bool isEncrypted);
        Task UnsetInstanceParameterAsync(int instanceId, string name);
        /// <summary>
        /// This call is synchronous and works from a parameter that has already been fetched.
        /// </summary>
        object GetInstanceParameterValue(InstanceParameter parameter);
    }
}
