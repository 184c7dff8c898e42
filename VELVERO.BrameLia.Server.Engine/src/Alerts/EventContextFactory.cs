/*
 * Turns an execution or issue message into an EventContext by loading the entities its ids refer
 * to through the injected services. Build picks a builder from the message's runtime type. The
 * test and suite builders map started and finished messages to event values, load the run, and
 * summarize test result statuses into Statistics. The issue builder maps created, modified and
 * deleted messages and loads the listed issues. Every service call is awaited in sequence, so each
 * lookup finishes before the next one starts.
 */
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Messages;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Methods;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public class EventContextFactory
    {
        private readonly ITestService testService;
        private readonly ISuiteService suiteService;
        private readonly IMethodService methodService;
        private readonly IIssueService issueService;

        public EventContextFactory(ITestService testService, ISuiteService suiteService, IMethodService methodService, IIssueService issueService)
        {
            this.testService = testService;
            this.suiteService = suiteService;
            this.methodService = methodService;
            this.issueService = issueService;
        }

        /// <summary>
        /// Checks the suite, test and issue message types in that order and returns the matching
        /// builder's task; any other type throws NotImplementedException, and a null message fails
        /// with NullReferenceException when the error text reads its type.
        /// </summary>
        public Task<EventContext> Build(MessageBase message)
        {
            if (message is SuiteExecutionMessage)
            {
                var sem = (SuiteExecutionMessage)message;
                return this.buildForSuiteAsync(sem);
            }
            else if(message is TestExecutionMessage)
            {
                var tem = (TestExecutionMessage)message;
                return this.buildForTestAsync(tem);
            }
            else if (message is IssuesMessage)
            {
                var im = (IssuesMessage)message;
                return this.buildForIssuesAsync(im);
            }

            throw new NotImplementedException($"The EventContextFactory doesn't implement the MessageType {message.GetType()}!");
        }

        /// <summary>
        /// Loads the run and the test, attaches the test's method, and for a suite-scoped run also
        /// loads the suite the run belongs to.
        /// </summary>
        private async Task<EventContext> buildForTestAsync(TestExecutionMessage message)
        {
            var run = await this.testService.GetRunByIdAsync(message.RunId, true);
            var test = await this.testService.GetTestByIdAsync(message.TestId, true);

            var method = await this.methodService.GetMethodByIdAsync(test.MethodId);
            test.Method = method;

            TestResult testResult = null;
            if (message.TestResultId.HasValue)
            {
                // Only a positive id is loaded; a missing, zero or negative id leaves testResult
                // null, which later makes Statistics null.
                if (message.TestResultId.Value > 0)
                    testResult =  await this.testService.GetTestResultByIdAsync(message.TestResultId.Value, true);
            }
            
            // Stays ExecutionStarted unless the message is a TestExecutionFinished.
            Events ev = Events.ExecutionStarted;
            if (message is TestExecutionStarted)
                ev = Events.ExecutionStarted;
            else if (message is TestExecutionFinished)
                ev = Events.ExecutionFinished;

            var eventScope = EventScopes.NA;
            Suite suite = null;
            // Run scope decides the event scope: Test gives TestStandalone, Suite gives
            // TestInSuite and loads the suite named by RunScopeIdentifier, and any other scope
            // keeps NA with no suite.
            switch((RunScopeEnum)run.RunScopeId)
            {
                case RunScopeEnum.Test:
                    eventScope = EventScopes.TestStandalone;
                    break;
                case RunScopeEnum.Suite:
                    eventScope = EventScopes.TestInSuite;
                    suite = await this.suiteService.GetSuiteByIdAsync(run.RunScopeIdentifier.Value, false, true);
                    break;
                default:
                    break;
            }

            // A one-element array, so a null result hits the guard in buildStatistics and yields
            // null.
            var statistics = this.buildStatistics(new[] { testResult });

            return new EventContext()
            {
                EventGroup = EventGroups.Execution,
                Event = ev,
                EventScope = eventScope,
                Run = run,
                Test = test,
                TestResult = testResult,
                Suite = suite,
                Statistics = statistics
            };
        }

        private async Task<EventContext> buildForSuiteAsync(SuiteExecutionMessage message)
        {
            var run = await this.testService.GetRunByIdAsync(message.RunId, true);
            var suite = await this.suiteService.GetSuiteByIdAsync(message.SuiteId, false, true);

            Events ev = Events.ExecutionStarted;
            if (message is SuiteExecutionStarted)
                ev = Events.ExecutionStarted;
            else if (message is SuiteExecutionFinished)
                ev = Events.ExecutionFinished;

            // Aggregates every result stored on the run, so the counts cover the whole suite run.
            var statistics = this.buildStatistics(run.TestResults.ToArray());

            return new EventContext()
            {
                EventGroup = EventGroups.Execution,
                Event = ev,
                EventScope = EventScopes.Suite,
                Run = run,
                Suite = suite,
                Statistics = statistics
            };
        }


        /// <summary>
        /// Counts statuses over the given results; only Success, Failed and Error count as
        /// executed, so other statuses add to no counter.
        /// </summary>
        private Statistics buildStatistics(params TestResult[] testResults)
        {
            // A null array or a single null result means there is nothing to summarize; an empty
            // array passes and gives all counts zero.
            if (testResults == null || (testResults.Length == 1 && testResults[0] == null))
                return null;

            var statuses = testResults.Select(tr => (TestResultStatusEnum)tr.StatusId).ToList();
            var executedCount = statuses.Count(s => s == TestResultStatusEnum.Success || s == TestResultStatusEnum.Failed || s == TestResultStatusEnum.Error);
            var successfulCount = statuses.Count(s => s == TestResultStatusEnum.Success);
            var failedCount = statuses.Count(s => s == TestResultStatusEnum.Failed);
            var errorCount = statuses.Count(s => s == TestResultStatusEnum.Error);
            // Example: 3 successes and 1 failure give 3 / 4 * 100 = 75; with nothing executed the
            // value is 1.
            var successRate = executedCount > 0 ? (float)successfulCount / (float)executedCount * 100 : 1;

            return new Statistics
            {
                ExecutedCount = executedCount,
                SuccessfulCount = successfulCount,
                FailedCount = failedCount,
                ErrorCount = errorCount,
                SuccessRate = successRate
            };
        }

        private async Task<EventContext> buildForIssuesAsync(IssuesMessage message)
        {
            Events ev = Events.ExecutionStarted;
            if (message is IssuesCreated)
                ev = Events.Created;
            else if (message is IssuesModified)
                ev = Events.Modified;
            else if (message is IssuesDeleted)
                ev = Events.Deleted;

            // Loads every issue whose id the message lists; EventScope, Run and Test stay unset
            // for issue events.
            var issues = await this.issueService.GetIssuesAsync(message.IssueIds.ToArray());
            
            return new EventContext()
            {
                EventGroup = EventGroups.Issues,
                Event = ev,
                Issues = issues
            };
        }
    }
}
