/*
 * Declares suite management: creating suites from growing sets of fields, reading them by id,
 * global id or name, and updating and deleting them. Suites also have cron-based schedulings with
 * an IANA time zone id, which are created, read, updated and deleted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public interface ISuiteService
    {
        Task<Suite> CreateSuiteAsync(string name, string description);
        Task<Suite> CreateSuiteAsync(string name, string description, string controlScript);
        /// <summary>
        /// This overload puts globalId second, before description, so check the argument order when
        /// calling it.
        /// </summary>
        Task<Suite> CreateSuiteAsync(string name, string globalId, string description, string controlScript);
        Task<SuiteScheduling> CreateSuiteSchedulingAsync(int suiteId, string name, string description, string cronExpression, string timeZoneIanaId);
        Task DeleteSuiteAsync(int suiteId);
        Task DeleteSuiteSchedulingAsync(int suiteSchedulingId);
        /// <summary>
        /// includeSchedulings defaults to false on each suite read, and throwOnError defaults to
        /// true wherever it appears.
        /// </summary>
        Task<List<Suite>> GetAllSuitesAsync(bool includeSchedulings = false);
        Task<Suite> GetSuiteByIdAsync(int suiteId, bool includeSchedulings = false, bool throwOnError = true);
        Task<Suite> GetSuiteByGlobalIdAsync(string globalId, bool includeSchedulings = false, bool throwOnError = true);
        Task<Suite> GetSuiteByNameAsync(string name, bool includeSchedulings = false, bool throwOnError = true);
        Task<SuiteScheduling> GetSuiteSchedulingByIdAsync(int suiteSchedulingId, bool throwOnError = true);
        Task<Suite> UpdateSuiteAsync(int suiteId, string name, string description, string controlScript, string globalId = null);
        /// <summary>
        /// Of the scheduling calls, only the update takes isActive.
        /// </summary>
        Task<SuiteScheduling> UpdateSuiteSchedulingAsync(int suiteSchedulingId, string name, string description, string cronExpression, string timeZoneIanaId, bool isActive);
    }
}
