/*
 * Signals that a suite run is in progress and cannot be dismissed. Build copies the suite id and
 * name, the run id and type, the command id and the scope from its arguments.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public class SuiteExecutionIsRunningNotification : SuiteExecutionNotification
    {
        public override bool Dismissable => false;

        public SuiteExecutionIsRunningNotification()
        {
        }

        public static SuiteExecutionIsRunningNotification Build(Suite suite, Run run, string commandId, Guid scopeId)
        {
            // This cast does not reject an undefined RunTypeId value.
            var runType = (RunTypeEnum)run.RunTypeId;

            return new SuiteExecutionIsRunningNotification
            {
                SuiteId = suite.SuiteId,
                SuiteName = suite.Name,
                RunId = run.RunId,
                RunType = runType,
                CommandId = commandId,
                ScopeId = scopeId
            };
        }
    }
}
