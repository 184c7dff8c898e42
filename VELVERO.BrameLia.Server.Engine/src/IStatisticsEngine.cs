/*
 * Contract for statistics queries: run counts, inventory over recent days overall or per suite,
 * recent results per test, paged test results and last suite runs.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Statistics;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine
{
    public interface IStatisticsEngine
    {
        Task<long> CountRunsAsync();
        /// <summary>
        /// days defaults to 10, the number of recent days covered.
        /// </summary>
        Task<List<InventoryStatItem>> GetInventoryStatisticsAsync(int days = 10);
        Task<List<InventoryStatItem>> GetInventoryStatisticsOfSuiteAsync(int suiteId, int days = 10);
        Task<List<TestResultsPerTest>> GetTestResultsPerTestStatisticsAsync(List<int> testIds, int resultsPerTest = 10);
        /// <summary>
        /// skip and take page the results, by default the first ten.
        /// </summary>
        Task<GetTestResultStatisticsResponse> GetTestResultStatisticsAsync(RunScopeEnum runScope, int? runScopeIdentifier, int skip = 0, int take = 10);
        Task<List<LastSuiteRunStats>> GetLastSuiteRunsStatisticsAsync(List<int> suiteIds = null, bool includeRunning = true, int skip = 0, int take = 10);
    }
}
