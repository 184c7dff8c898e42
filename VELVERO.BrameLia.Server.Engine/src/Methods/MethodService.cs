/*
 * Provides the catalogue of test methods from the domain context, with their translations. The
 * full list is ordered by Sort and drops the method named "TestRules" when the license lacks rule
 * assignment. A single method is looked up by id.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public class MethodService : IMethodService
    {
        private DomainContext domainContext;
        private readonly ILicensingContext licensingContext;

        public MethodService(DomainContext domainContext, ILicensingContext licensingContext)
        {
            this.domainContext = domainContext;
            this.licensingContext = licensingContext;
        }

        public Task<List<Method>> GetAllMethodsAsync()
        {
            var methods = domainContext.Methods.Include(m => m.Translations).OrderBy(m => m.Sort).ToList();
            // First throws InvalidOperationException when no method has that name, so the
            // TestRules method must exist whenever the feature is unlicensed.
            if (!licensingContext.AvailableFeatures.Contains(Feature.TestCaseRuleAssignment))
            {
                var testRulesMethod = methods.First(m => m.UniqueName.Equals("TestRules", StringComparison.InvariantCultureIgnoreCase));
                methods.Remove(testRulesMethod);
            }
            return Task.FromResult(methods);
        }

        public Task<Method> GetMethodByIdAsync(Guid methodId)
        {
            // Resolves to null when no method has the id.
            return domainContext.Methods.Include(m => m.Translations).FirstOrDefaultAsync(m => m.MethodId.Equals(methodId));
        }
    }
}
