/*
 * Declares read access to methods: all of them, or one looked up by its Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public interface IMethodService
    {
        Task<List<Method>> GetAllMethodsAsync();
        Task<Method> GetMethodByIdAsync(Guid methodId);
    }
}
