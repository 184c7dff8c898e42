/*
 * Signals that one instance of a test, numbered by Sequence, is running and cannot be dismissed.
 * Build copies the test, run, scope, sequence and command values from its arguments, casting
 * RunTypeId to the enum without a check.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class TestInstanceExecutionIsRunningNotification : TestInstanceExecutionNotification
    {
        public override bool Dismissable => false;

        public TestInstanceExecutionIsRunningNotification()
        {
        }

        public static TestInstanceExecutionIsRunningNotification Build(Test test, Run run, Guid scopeId, int sequence, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestInstanceExecutionIsRunningNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                ScopeId = scopeId,
                RunId = run.RunId,
                RunType = runType,
                Sequence = sequence,
                CommandId = commandId
            };
        }
    }
}
