/*
 * Reports that one instance of a test, identified by Sequence, has finished; this notification can
 * be dismissed.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class TestInstanceExecutionFinishedNotification : TestInstanceExecutionNotification
    {
        public string TestResult { get; set; }
        public override bool Dismissable => true;

        public TestInstanceExecutionFinishedNotification()
        {

        }

        /// <summary>
        /// Unlike the test-level builders, this one stores testResult exactly as passed in, so the
        /// caller decides its text and case.
        /// </summary>
        public static TestInstanceExecutionFinishedNotification Build(Test test, Run run, Guid scopeId, int sequence, string commandId, string testResult)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestInstanceExecutionFinishedNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                RunId = run.RunId,
                RunType = runType,
                ScopeId = scopeId,
                CommandId = commandId,
                Sequence = sequence,
                TestResult = testResult
            };
        }
    }
}
