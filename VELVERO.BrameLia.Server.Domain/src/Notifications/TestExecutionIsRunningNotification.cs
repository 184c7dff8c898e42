/*
 * Signals that a test run is in progress and cannot be dismissed, with counts of running and
 * finished instances. Build fills the same identifiers as the other test notifications.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class TestExecutionIsRunningNotification : TestExecutionNotification
    {
        public override bool Dismissable => false;
        
        public int RunningInstances { get; set; }
        public int FinishedInstances { get; set; }
        public TestExecutionIsRunningNotification()
        {
        }

        /// <summary>
        /// Build always starts both counters at zero, so any progress has to be written to the
        /// properties after construction.
        /// </summary>
        public static TestExecutionIsRunningNotification Build(Test test, Run run, Guid scopeId, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestExecutionIsRunningNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                ScopeId = scopeId,
                RunId = run.RunId,
                RunType = runType,
                CommandId = commandId,
                RunningInstances = 0,
                FinishedInstances = 0
            };
        }
    }
}
