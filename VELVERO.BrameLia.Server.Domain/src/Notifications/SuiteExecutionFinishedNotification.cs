/*
 * Reports the outcome counts of a finished suite run as a dismissable notification. Build copies
 * the suite, the run and counts that were already computed; it does no counting or checking, so
 * nothing makes the counts add up to TotalCount.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class SuiteExecutionFinishedNotification : SuiteExecutionNotification
    {
        public int TotalCount { get; set; }
        public int SucceededCount { get; set; }
        public int FailedCount { get; set; }
        public int ExceptionsCount { get; set; }
        public int NotEnoughProbesCount { get; set; }
        public int NotEvaluatedCount { get; set; }
        public int ExecutingCount { get; set; }
        public override bool Dismissable => true;

        public SuiteExecutionFinishedNotification()
        {
        }

        /// <summary>
        /// Arguments are copied by position, so swapping two int arguments silently swaps the
        /// matching counts.
        /// </summary>
        public static SuiteExecutionFinishedNotification Build(Suite suite, Run run, string commandId, Guid scopeId, int totalCount, int succeededCount, int failedCount, int exceptionsCount, int notEnoughProbesCount, int notEvaluatedCount, int executingCount)
        {
            // This is a plain cast, so a RunTypeId with no matching enum member is kept as that
            // number rather than rejected.
            var runType = (RunTypeEnum)run.RunTypeId;

            return new SuiteExecutionFinishedNotification
            {
                SuiteId = suite.SuiteId,
                SuiteName = suite.Name,
                RunId = run.RunId,
                RunType = runType,
                CommandId = commandId,
                ScopeId = scopeId,
                TotalCount = totalCount,
                SucceededCount = succeededCount,
                FailedCount = failedCount,
                ExceptionsCount = exceptionsCount,
                NotEnoughProbesCount = notEnoughProbesCount,
                NotEvaluatedCount = notEvaluatedCount,
                ExecutingCount = executingCount
            };
        }
    }
}
