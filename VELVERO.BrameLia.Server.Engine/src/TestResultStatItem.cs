using System;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    ///     Test results summary statistic item - returned in <see cref="GetTestResultStatisticsResponse" />
    /// </summary>
    public class TestResultStatItem
    {
        public long RunId { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Run status - it is the same for every test result item row of one run
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Run scope identifier from <see cref="RunScopeEnum"/> - it is the same for every test result item row of one run
        /// </summary>
        public RunScopeEnum RunScopeId { get; set; }

        /// <summary>
        /// Run scope name - it is the same for every test result item row of one run
        /// </summary>
        public string RunScopeName { get; set; }
        
        /// <summary>
        ///     Count of succeeded test results of the test run
        /// </summary>
        public int SucceededCount { get; set; }

        /// <summary>
        ///     Count of failed test results of the test run
        /// </summary>
        public int FailedCount { get; set; }

        /// <summary>
        ///     Count of test results with exception of the test run
        /// </summary>
        public int ExceptionsCount { get; set; }

        /// <summary>
        ///     Count of test results of the test run with not enough probes
        /// </summary>
        public int NotEnoughProbesCount { get; set; }

        /// <summary>
        ///     Count of test results of the test run with different dimensionality
        /// </summary>
        public int DifferentDimensionalityCount { get; set; }

        /// <summary>
        ///     Count of test results of the test run which were not evaluated
        /// </summary>
        public int NotEvaluatedCount { get; set; }

        /// <summary>
        ///     Count of running test results of the test run
        /// </summary>
        public int ExecutingCount { get; set; }

        /// <summary>
        ///     Total count of test results of the test run
        /// </summary>
        public int TotalCount { get; set; }
    }
}
