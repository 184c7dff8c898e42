/*
 * Declares asynchronous operations on tests, suite membership, probes, test parameters, test
 * rules, test results and runs. A probe is a general Probe paired with either a dynamic part,
 * defined by a data source and SQL, or a static part holding fixed values. Creation methods come
 * in pairs, one of them taking a leading globalId, while updates take globalId as an optional last
 * argument. Single lookups by id, global id or name take throwOnError, which defaults to true, and
 * paged queries default to skip 0 and take 10.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    /// <summary>
    /// Tests, their probes, parameters and rules, and the results of their runs.
    /// </summary>
    public interface ITestService
    {
        Task<List<Test>> GetAllTestsAsync();

        /// <summary>
        /// With params, callers may pass no ids, several ids or an int array.
        /// </summary>
        Task<List<Test>> GetTestsAsync(params int[] testIds);

        Task<List<Test>> GetTestsOfSuiteAsync(int suiteId);

        Task<int> CountTestsOfSuiteAsync(int suiteId);

        Task<Test> GetTestByIdAsync(int testId, bool throwOnError = true);

        Task<Test> GetTestByGlobalIdAsync(string globalId, bool throwOnError = true);

        Task<Test> GetTestByNameAsync(string name, bool throwOnError = true);

        Task<Test> ActivateTestAsync(int testId);

        Task<Test> DeactivateTestAsync(int testId);

        Task<Test> CreateTestAsync(string name, string description, string documentationUrl, Guid methodId, string tags, bool isTemplate = false);

        Task<Test> CreateTestAsync(string globalId, string name, string description, string documentationUrl, Guid methodId, string tags, bool isTemplate = false);

        /// <summary>
        /// Only the update takes a control script, a status and an issue processing mode; neither
        /// create overload accepts them.
        /// </summary>
        Task<Test> UpdateTestAsync(int testId, string name, string description, string documentationUrl, Guid methodId, string controlScript, string tags, TestStatus status, IssueProcessingMode issueProcessing, string globalId = null, bool isTemplate = false);

        Task DeleteTestAsync(int testId);

        Task<Test> CopyTestAsync(int testId);

        Task AddTestToSuiteAsync(int testId, int suiteId);

        Task RemoveTestFromSuiteAsync(int testId, int suiteId);

        Task<List<Probe>> GetProbesByIdsAsync(params int[] probeIds);

        Task<List<Probe>> GetProbesOfTestAsync(int testId);

        Task<Probe> GetLastProbeOfTestAsync(int testId);

        Task<Probe> GetProbeByIdAsync(int probeId);

        Task<Probe> GetProbeByGlobalIdAsync(string globalId);

        /// <summary>
        /// Returns the general probe and its dynamic part as a pair, and includeDeleted defaults to
        /// false. GetDynamicProbeOnlyByIdAsync returns only the dynamic part.
        /// </summary>
        Task<Tuple<Probe, DynamicProbe>> GetDynamicProbeByIdAsync(int probeId, bool includeDeleted = false);

        Task<DynamicProbe> GetDynamicProbeOnlyByIdAsync(int probeId);

        Task<List<DynamicProbe>> GetDynamicProbesOnlyByIdsAsync(params int[] probeIds);

        Task<Tuple<Probe, StaticProbe>> GetStaticProbeByIdAsync(int probeId);

        Task<Probe> ActivateProbeAsync(int probeId);

        Task<Probe> DeactivateProbeAsync(int probeId);

        /// <summary>
        /// A dynamic probe is defined by a data source id, SQL text and extraction settings
        /// (function, column, identity column and filter). No query timeout is taken here;
        /// UpdateDynamicProbeAsync takes one.
        /// </summary>
        Task<Tuple<Probe, DynamicProbe>> CreateDynamicProbeAsync(int testId, string name, string description, int datasourceId, string sql, ProbeExtraction extraction, string function, string column, string identityColumn, string filter);

        Task<Tuple<Probe, DynamicProbe>> CreateDynamicProbeAsync(int testId, string globalId, string name, string description, int datasourceId, string sql, ProbeExtraction extraction, string function, string column, string identityColumn, string filter);

        /// <summary>
        /// All four static values (boolean, date-time, decimal and string) are nullable.
        /// </summary>
        Task<Tuple<Probe, StaticProbe>> CreateStaticProbeAsync(int testId, string name, string description, bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString);

        Task<Tuple<Probe, StaticProbe>> CreateStaticProbeAsync(int testId, string globalId, string name, string description, bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString);

        /// <summary>
        /// Changes only the shared name, description and optional globalId. Kind-specific settings
        /// go through UpdateDynamicProbeAsync or UpdateStaticProbeAsync.
        /// </summary>
        Task<Probe> UpdateProbeAsync(int probeId, string name, string description, string globalId = null);

        Task<DynamicProbe> UpdateDynamicProbeAsync(int probeId, int datasourceId, string sql, int queryTimeout, ProbeExtraction extraction, string function, string column, string identityColumn, string filter);

        Task<StaticProbe> UpdateStaticProbeAsync(int probeId, bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString);

        Task DeleteProbeAsync(int probeId);

        Task<List<DynamicProbe>> GetDynamicProbesByDataSourceIdAsync(int datasourceId);

        Task DeleteTestProbeAsync(int probeId);

        Task<List<TestParameter>> GetParametersOfTestAsync(int testId);

        Task SetParametersOfTestAsync(int testId, List<TestParameter> parameters);

        Task<TestRule> GetTestRuleByIdAsync(int testRuleId);

        Task<List<TestRule>> GetRulesOfTestAsync(int testId);

        /// <summary>
        /// A rule pairs a decimal fault tolerance with a FaultToleranceType, splits its code into
        /// imports, pre-execute, main and post-execute scripts, and may name a probe through the
        /// nullable probeId.
        /// </summary>
        Task<TestRule> CreateTestRuleAsync(int testId, string name, string description, bool active, decimal faultTolerance, FaultToleranceType faultToleranceType, string imports, string preExecuteScript, string script, string postExecuteScript, int? probeId);

        Task<TestRule> CreateTestRuleAsync(int testId, string globalId, string name, string description, bool active, decimal faultTolerance, FaultToleranceType faultToleranceType, string imports, string preExecuteScript, string script, string postExecuteScript, int? probeId);

        Task<TestRule> UpdateTestRuleAsync(int testRuleId, string name, string description, bool active, decimal faultTolerance, FaultToleranceType faultToleranceType, string imports, string preExecuteScript, string script, string postExecuteScript, int? probeId, string globalId = null);

        Task DeleteTestRuleAsync(int testRuleId);

        /// <summary>
        /// Result, run and probe value ids are long, while test, probe and rule ids are int.
        /// includeDetails defaults to false.
        /// </summary>
        Task<TestResult> GetTestResultByIdAsync(long testResultId, bool includeDetails = false);

        Task<List<TestResult>> GetTestResultsOfRunAsync(long runId);

        /// <summary>
        /// This overload filters by search text and by a list of statuses, orders by the sortBy
        /// string and pages. The overload above returns all results of the run as a plain list.
        /// </summary>
        Task<PagedItemsResult<TestResult>> GetTestResultsOfRunAsync(long runId, string search, List<TestResultStatusEnum> status, string sortBy, long skip = 0, long take = 10);

        /// <summary>
        /// The defects of one probe value can be narrowed by a list of codes to include and a list
        /// to exclude.
        /// </summary>
        Task<PagedItemsResult<TestResultDefect>> GetDefectsByProbeValueIdAsync(long probeValueId, List<int> includeCodes, List<int> excludeCodes, long skip = 0, long take = 10);

        Task<PagedItemsResult<TestResultDefect>> GetDefectsByTestRuleResultIdAsync(long testRuleResultId, long skip = 0, long take = 10);

        /// <summary>
        /// lag defaults to 1.
        /// </summary>
        Task<TestResult> GetPreviousTestResultAsync(long testResultId, int lag = 1);

        Task<ProbeValue> GetProbeValueByIdAsync(long probeValueId);

        /// <summary>
        /// includeTestResults defaults to false.
        /// </summary>
        Task<Run> GetRunByIdAsync(long runId, bool includeTestResults = false);

        /// <summary>
        /// With params, callers may pass no run type, one or several.
        /// </summary>
        Task<List<Run>> GetAllRunsAsync(params RunTypeEnum[] runTypes);
    }
}
