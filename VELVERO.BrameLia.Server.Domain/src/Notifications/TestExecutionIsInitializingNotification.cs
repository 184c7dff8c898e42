/*
 * Signals that a test run is being set up and cannot be dismissed. Build copies the test id and
 * name, the run id and type, the scope and the command id, and casts RunTypeId to the enum without
 * checking it.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class TestExecutionIsInitializingNotification : TestExecutionNotification
    {
        public override bool Dismissable => false;
        
        public TestExecutionIsInitializingNotification()
        {
        }

        public static TestExecutionIsInitializingNotification Build(Test test, Run run, Guid scopeId, string commandId)
        {
            var runType = (RunTypeEnum)run.RunTypeId;

            return new TestExecutionIsInitializingNotification
            {
                TestId = test.TestId,
                TestName = test.Name,
                ScopeId = scopeId,
                RunId = run.RunId,
                RunType = runType,
                CommandId = commandId
            };
        }
    }
}
