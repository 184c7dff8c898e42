using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Statistics;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    /// Computes the statistics of runs, test results and the inventory (tests and probes) from the domain context.
    /// Test results with the status <see cref="TestResultStatusEnum.Error"/> or <see cref="TestResultStatusEnum.Exception"/>
    /// are counted as errors; executed are the test results with success, failed or error.
    /// </summary>
    public class StatisticsEngine : IStatisticsEngine
    {
        private readonly DomainContext domainContext;
        private readonly ILogger logger;

        public StatisticsEngine(ILogger logger, DomainContext domainContext)
        {
            this.logger = logger;
            this.domainContext = domainContext;
        }

        /// <summary>
        /// Counts all runs.
        /// </summary>
        public async Task<long> CountRunsAsync()
        {
            return await domainContext.Runs.LongCountAsync();
        }

        /// <summary>
        /// Gets the count of all tests and probes (and of the active ones) at the end of each of the last days (UTC),
        /// oldest day first.
        /// </summary>
        /// <param name="days">The number of days including today.</param>
        public async Task<List<InventoryStatItem>> GetInventoryStatisticsAsync(int days = 10)
        {
            logger.Verbose("Getting the inventory statistics of the last {Days} days.", days);
            return await getInventoryStatisticsAsync(domainContext.Tests, domainContext.Probes, days);
        }

        /// <summary>
        /// Gets the count of the tests and probes of a suite (and of the active ones) at the end of each of the last
        /// days (UTC), oldest day first.
        /// </summary>
        /// <param name="suiteId">The suite identifier.</param>
        /// <param name="days">The number of days including today.</param>
        public async Task<List<InventoryStatItem>> GetInventoryStatisticsOfSuiteAsync(int suiteId, int days = 10)
        {
            logger.Verbose("Getting the inventory statistics of the suite {SuiteId} of the last {Days} days.", suiteId, days);
            var testIds = domainContext.SuiteTests.Where(st => st.SuiteId == suiteId).Select(st => st.TestId);
            return await getInventoryStatisticsAsync(domainContext.Tests.Where(t => testIds.Contains(t.TestId)),
                domainContext.Probes.Where(p => testIds.Contains(p.TestId)), days);
        }

        /// <summary>
        /// Gets the last test results of each of the given tests, newest first.
        /// </summary>
        /// <param name="testIds">The test identifiers.</param>
        /// <param name="resultsPerTest">The maximum number of test results per test.</param>
        public async Task<List<TestResultsPerTest>> GetTestResultsPerTestStatisticsAsync(List<int> testIds, int resultsPerTest = 10)
        {
            logger.Verbose("Getting the last {ResultsPerTest} test results of the tests {TestIds}.", resultsPerTest, testIds);
            return await domainContext.Tests
                .Where(t => testIds.Contains(t.TestId))
                .SelectMany(t => domainContext.TestResults
                    .Where(tr => tr.TestId == t.TestId)
                    .OrderByDescending(tr => tr.TestResultId)
                    .Take(resultsPerTest))
                .OrderBy(tr => tr.TestId)
                .ThenByDescending(tr => tr.TestResultId)
                .Select(tr => new TestResultsPerTest
                {
                    TestResultId = tr.TestResultId,
                    TestId = tr.TestId,
                    TestStatus = tr.Status.Name,
                    CreatedAt = tr.CreatedAt,
                    RunId = tr.RunId,
                    RunType = tr.Run.RunType.Name
                })
                .ToListAsync();
        }

        /// <summary>
        /// Gets the test result counts of the runs of a scope (of one test or suite when the identifier is given),
        /// newest run first.
        /// </summary>
        /// <param name="runScope">The run scope.</param>
        /// <param name="runScopeIdentifier">The test or suite identifier; <c>null</c> for all runs of the scope.</param>
        /// <param name="skip">The number of runs to skip.</param>
        /// <param name="take">The number of runs to take.</param>
        public async Task<GetTestResultStatisticsResponse> GetTestResultStatisticsAsync(RunScopeEnum runScope, int? runScopeIdentifier, int skip = 0, int take = 10)
        {
            logger.Verbose("Getting the test result statistics of the runs of scope {RunScope} {RunScopeIdentifier} (skip={Skip}, take={Take}).", runScope, runScopeIdentifier, skip, take);

            var query = domainContext.Runs
                .Where(r => r.RunScopeId == (int)runScope && (runScopeIdentifier == null || r.RunScopeIdentifier == runScopeIdentifier));

            var total = await query.LongCountAsync();
            var runs = await query
                .OrderByDescending(r => r.RunId)
                .Skip(skip)
                .Take(take)
                .Select(r => new
                {
                    r.RunId,
                    r.StartedAt,
                    r.FinishedAt,
                    r.RunScopeId,
                    RunScopeName = r.RunScope.Name,
                    Total = r.TestResults.Count(),
                    Running = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Running),
                    Success = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Success),
                    Failed = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Failed),
                    Error = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Error || tr.StatusId == (int)TestResultStatusEnum.Exception),
                    Canceled = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Canceled),
                    NotEvaluated = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.NotEvaluated),
                    NotEnoughProbes = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.NotEnoughProbes),
                    DifferentDimensionality = r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.DifferentDimensionality)
                })
                .ToListAsync();

            return new GetTestResultStatisticsResponse
            {
                Items = runs.Select(r => new TestResultStatItem
                {
                    RunId = r.RunId,
                    Timestamp = r.StartedAt,
                    Status = getRunStatus(r.FinishedAt, r.Total, r.Running, r.Success, r.Canceled),
                    RunScopeId = (RunScopeEnum)r.RunScopeId,
                    RunScopeName = r.RunScopeName,
                    SucceededCount = r.Success,
                    FailedCount = r.Failed,
                    ExceptionsCount = r.Error,
                    NotEnoughProbesCount = r.NotEnoughProbes,
                    DifferentDimensionalityCount = r.DifferentDimensionality,
                    NotEvaluatedCount = r.NotEvaluated,
                    ExecutingCount = r.Running,
                    TotalCount = r.Total
                }).ToList(),
                Total = total,
                Skip = skip,
                Take = take
            };
        }

        /// <summary>
        /// Gets the last runs of the suites ranked per suite (rank 1 is the newest run); a suite without runs gets one
        /// row without run.
        /// </summary>
        /// <param name="suiteIds">The suite identifiers; <c>null</c> for all suites.</param>
        /// <param name="includeRunning">Whether runs which have not finished yet are included.</param>
        /// <param name="skip">The number of runs to skip per suite.</param>
        /// <param name="take">The number of runs to take per suite.</param>
        public async Task<List<LastSuiteRunStats>> GetLastSuiteRunsStatisticsAsync(List<int> suiteIds = null, bool includeRunning = true, int skip = 0, int take = 10)
        {
            logger.Verbose("Getting the statistics of the last runs of the suites {SuiteIds} (includeRunning={IncludeRunning}, skip={Skip}, take={Take}).", suiteIds, includeRunning, skip, take);

            var suites = domainContext.Suites.Where(s => suiteIds == null || suiteIds.Contains(s.SuiteId));
            var runs = domainContext.Runs.Where(r => r.RunScopeId == (int)RunScopeEnum.Suite && (includeRunning || r.FinishedAt != null));

            var suiteRuns = await suites
                .SelectMany(s => runs.Where(r => r.RunScopeIdentifier == s.SuiteId)
                        .OrderByDescending(r => r.RunId)
                        .Skip(skip)
                        .Take(take)
                        .DefaultIfEmpty(),
                    (s, r) => new
                    {
                        s.SuiteId,
                        s.Name,
                        RunId = r == null ? (long?)null : r.RunId,
                        StartedAt = r == null ? (DateTime?)null : r.StartedAt,
                        FinishedAt = r == null ? null : r.FinishedAt,
                        Total = r == null ? 0 : r.TestResults.Count(),
                        Running = r == null ? 0 : r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Running),
                        Success = r == null ? 0 : r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Success),
                        Failed = r == null ? 0 : r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Failed),
                        Error = r == null ? 0 : r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Error || tr.StatusId == (int)TestResultStatusEnum.Exception),
                        Canceled = r == null ? 0 : r.TestResults.Count(tr => tr.StatusId == (int)TestResultStatusEnum.Canceled)
                    })
                .ToListAsync();

            var result = new List<LastSuiteRunStats>();
            foreach (var suite in suiteRuns.GroupBy(sr => sr.SuiteId).OrderBy(g => g.Key))
            {
                // a suite without runs has one row without run, which is only part of the first page
                if (suite.All(sr => sr.RunId == null) && skip > 0)
                {
                    continue;
                }

                var rank = skip;
                foreach (var suiteRun in suite.OrderByDescending(sr => sr.RunId))
                {
                    var executed = suiteRun.Success + suiteRun.Failed + suiteRun.Error;
                    result.Add(new LastSuiteRunStats
                    {
                        SuiteId = suiteRun.SuiteId,
                        Name = suiteRun.Name,
                        RunId = suiteRun.RunId,
                        Rank = ++rank,
                        StartedAt = suiteRun.StartedAt,
                        FinishedAt = suiteRun.FinishedAt,
                        Status = suiteRun.RunId == null ? null : getRunStatus(suiteRun.FinishedAt, suiteRun.Total, suiteRun.Running, suiteRun.Success, suiteRun.Canceled),
                        Total = suiteRun.Total,
                        Executing = suiteRun.Running,
                        Executed = executed,
                        Success = suiteRun.Success,
                        Failed = suiteRun.Failed,
                        Error = suiteRun.Error,
                        Successrate = executed > 0 ? (double)suiteRun.Success / executed * 100 : 0
                    });
                }
            }

            return result;
        }

        private async Task<List<InventoryStatItem>> getInventoryStatisticsAsync(IQueryable<Test> tests, IQueryable<Probe> probes, int days)
        {
            var result = new List<InventoryStatItem>();
            var today = DateTime.UtcNow.Date;

            for (var day = today.AddDays(1 - days); day <= today; day = day.AddDays(1))
            {
                // the tests and probes which existed at the end of the day
                var endOfDay = day.AddDays(1);
                var testsOfDay = tests.Where(t => t.CreatedAt < endOfDay && (t.DeletedAt == null || t.DeletedAt >= endOfDay));
                var probesOfDay = probes.Where(p => p.CreatedAt < endOfDay && (p.DeletedAt == null || p.DeletedAt >= endOfDay));

                result.Add(new InventoryStatItem
                {
                    Date = day,
                    TestsCount = await testsOfDay.CountAsync(),
                    ActiveTestsCount = await testsOfDay.CountAsync(t => t.IsActive),
                    ProbesCount = await probesOfDay.CountAsync(),
                    ActiveProbesCount = await probesOfDay.CountAsync(p => p.IsActive)
                });
            }

            return result;
        }

        /// <summary>
        /// The status of a run by the names of <see cref="TestResultStatusEnum"/>: running while the run has not finished
        /// or a test result is running, canceled when a test result was canceled, success when all test results
        /// succeeded and failed otherwise.
        /// </summary>
        private static string getRunStatus(DateTime? finishedAt, int total, int running, int success, int canceled)
        {
            if (finishedAt == null || running > 0)
                return TestResultStatusEnum.Running.ToString();
            if (canceled > 0)
                return TestResultStatusEnum.Canceled.ToString();
            if (success == total)
                return TestResultStatusEnum.Success.ToString();
            return TestResultStatusEnum.Failed.ToString();
        }
    }
}
