/*
 * Stores and reads instance records and their named parameters through the shared EF Core
 * DomainContext. A parameter is saved as a small JSON object holding an upper-cased type name and
 * the value. When flagged, that JSON is protected with Windows DPAPI at machine scope and
 * base64-encoded. GetInstanceParameterValue reverses these steps and converts the value according
 * to the parameter's stored Type. The parameter set, get and unset methods trim the name and match
 * on InstanceId plus Name, so all three address the same row.
 */
using Autofac;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using Newtonsoft.Json.Linq;
using System;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public class InstanceService : IInstanceService
    {
        private readonly ILifetimeScope lifetimeScope;
        private DomainContext domainContext;

        public InstanceService(ILifetimeScope lifetimeScope, DomainContext domainContext)
        {
            this.lifetimeScope = lifetimeScope;
            this.domainContext = domainContext;
        }

        /// <summary>
        /// Returns the first instance with the given id, or null if none matches. The query runs
        /// synchronously and is wrapped in a completed task.
        /// </summary>
        public Task<Instance> GetInstanceAsync(int instanceId)
        {
            return Task.FromResult(domainContext.Instances.FirstOrDefault(i => i.InstanceId.Equals(instanceId)));
        }

        public Task<Instance> GetInstanceByNameAsync(string name)
        {
            // The name "default", in any letter case, maps to instance id 1.
            if (name.Equals("default", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return this.GetInstanceAsync(1);
            }

            throw new System.NotImplementedException();
        }

        public Task<List<Instance>> GetAllInstancesAsync()
        {
            return Task.FromResult(new List<Instance>() { domainContext.Instances.FirstOrDefault() });
        }

        public async Task<Instance> UpdateInstanceSettings(Instance instance)
        {
            // A null instance is reported as NotExistsException before any normalization or save.
            if (instance == null)
                throw new NotExistsException();

            // Normalizes FrontendUrl: blank or whitespace becomes empty, and anything else gets
            // exactly one trailing slash added if it lacks one, so "app" is stored as "app/".
            if (string.IsNullOrWhiteSpace(instance.FrontendUrl))
                instance.FrontendUrl = string.Empty;
            else if (instance.FrontendUrl.Length > 0 && !instance.FrontendUrl.EndsWith("/"))
                instance.FrontendUrl += "/";

            // Update marks the entity and its properties as modified, so the full row is written
            // even when the instance was not loaded by this context.
            this.domainContext.Update(instance);
            await this.domainContext.SaveChangesAsync();

            return instance;
        }

        /// <summary>
        /// Yields an empty list when the instance has no parameters.
        /// </summary>
        public async Task<List<InstanceParameter>> GetInstanceParametersAsync(int instanceId)
        {
            return await this.domainContext.InstanceParameters
                .Where(ip => ip.InstanceId.Equals(instanceId))
                .ToListAsync();
        }

        public async Task<InstanceParameter> GetInstanceParameterByNameAsync(int instanceId, string name)
        {
            // Trimming matches the trimmed name SetInstanceParameterAsync stores, so " Key " finds
            // the row saved as "Key".
            name = name.Trim();

            var instanceParameter = await this.domainContext.InstanceParameters
                .FirstOrDefaultAsync(ip => ip.InstanceId.Equals(instanceId) && ip.Name.Equals(name));

            // Unlike GetInstanceAsync, a missing row throws instead of returning null.
            if (instanceParameter == null)
                throw new NotExistsException($"A parameter with the name '{name}' doesn't exist for instance {instanceId}!");

            return instanceParameter;
        }

        public async Task<InstanceParameter> SetInstanceParameterAsync(int instanceId, string name, object value, VELVERO.BrameLia.Server.Domain.ParameterType type, bool isEncrypted)
        {
            name = name.Trim();

            var instanceParameter = await this.domainContext.InstanceParameters
                .FirstOrDefaultAsync(ip => ip.InstanceId.Equals(instanceId) && ip.Name.Equals(name));

            // Upsert: an unknown name adds a new row, while a found row is tracked and modified in
            // place by the assignments below.
            if (instanceParameter == null)
            {
                instanceParameter = new Domain.InstanceParameter()
                {
                    InstanceId = instanceId,
                    Name = name
                };
                this.domainContext.Add(instanceParameter);
            }

            // For type Integer and value 5 this yields an object with dataType "INTEGER" and value
            // 5; only the "value" property is read back later.
            string jsonValue = new JObject(
                new JProperty("dataType", type.ToString().ToUpper()),
                new JProperty("value", value)).ToString();

            // DPAPI with LocalMachine scope ties the ciphertext to this machine, and base64 turns
            // the bytes into text for the ValueJson column.
            if (isEncrypted)
                jsonValue = System.Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                           System.Text.Encoding.UTF8.GetBytes(jsonValue),
                           null,
                           System.Security.Cryptography.DataProtectionScope.LocalMachine));

            // Type and IsEncrypted are stored with the value because GetInstanceParameterValue
            // relies on both to decode it.
            instanceParameter.ValueJson = jsonValue;
            instanceParameter.Type = type;
            instanceParameter.IsEncrypted = isEncrypted;

            await this.domainContext.SaveChangesAsync();

            return instanceParameter;
        }

        /// <summary>
        /// Removing a name that does not exist is a silent no-op with no save.
        /// </summary>
        public async Task UnsetInstanceParameterAsync(int instanceId, string name)
        {
            name = name.Trim();

            var p = await this.domainContext.InstanceParameters
                .FirstOrDefaultAsync(ip => ip.InstanceId.Equals(instanceId) && ip.Name.Equals(name));

            if (p != null)
            {
                this.domainContext.Remove(p);
                await this.domainContext.SaveChangesAsync();
            }
        }

        public object GetInstanceParameterValue(InstanceParameter parameter)
        {
            string jsonValue = parameter.ValueJson;

            if (parameter.IsEncrypted)
                try
                {
                    // An encrypted parameter with no stored value yields null instead of a decode
                    // error.
                    if (jsonValue == null)
                        return null;

                    var tmpByte = System.Security.Cryptography.ProtectedData.Unprotect(
                       System.Convert.FromBase64String(jsonValue.ToString()),
                       null,
                       System.Security.Cryptography.DataProtectionScope.LocalMachine);

                    jsonValue = System.Text.Encoding.UTF8.GetString(tmpByte);
                }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    throw new System.Exception($"Couldn't decrypt the parameter '{parameter.Name}'. Please try to set the value of that parameter (and maybe others as well) again as maybe the encryption-keys are invalid.", cex);
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception($"Couldn't decrypt the parameter '{parameter.Name}' because of an unknown reason.", ex);
                }

            var json = JObject.Parse(jsonValue);

            // Converts by the stored Type: Date and DateTime both become DateTime, and XML,
            // Password and String come back as string. Any other type throws.
            switch (parameter.Type)
            {
                case Domain.ParameterType.Boolean:
                    return json["value"].Value<bool>();

                case Domain.ParameterType.Date:
                case Domain.ParameterType.DateTime:
                    return json["value"].Value<DateTime>();

                case Domain.ParameterType.Integer:
                    return json["value"].Value<int>();

                case Domain.ParameterType.Numeric:
                    return json["value"].Value<decimal>();

                case Domain.ParameterType.XML:
                case Domain.ParameterType.Password:
                case Domain.ParameterType.String:
                    return json["value"].Value<string>();

                default:
                    throw new NotImplementedException($"The InstanceParameter-type '{parameter.Type}' is not implemented!");
            }
        }
    }
}
