/*
 * Gives an alert script one view of the event context, where most members first check the current
 * event group, event or scope and throw a WrongEventGroupException, WrongEventException or
 * WrongEventScopeException when they do not apply. Nested globals for run, test, suite,
 * statistics, environment and issues are built on first access and cached, so one instance belongs
 * to one context. Test-result members read the context's TestResult directly, and the
 * statistics-based members all derive from SuccessRate.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts.Exceptions;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class AlertScriptGlobals
    {
        /// <summary>
        /// The single data source; every nested globals object created here gets this same context.
        /// </summary>
        private readonly EventContext eventContext;
        /// <summary>
        /// Lazy caches: each stays null until its property is first read and is not reset
        /// afterwards.
        /// </summary>
        private EnvironmentScriptGlobals environment = null;
        private RunScriptGlobals run = null;
        private StatisticsScriptGlobals statistics = null;
        private TestScriptGlobals test = null;
        private SuiteScriptGlobals suite = null;
        private List<IssueScriptGlobals> issues = null;
        private IssueScriptGlobals issue = null;

        public AlertScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        public EventGroups EventGroup => eventContext.EventGroup;

        public Events Event => eventContext.Event;

        public EventScopes? EventScope => eventContext.EventScope;

        /// <summary>
        /// Has no group, event or scope check, so scripts can read it in any event.
        /// </summary>
        public EnvironmentScriptGlobals Environment
        {
            get
            {
                if (environment == null)
                    environment = new EnvironmentScriptGlobals(eventContext);

                return environment;
            }
        }

        /// <summary>
        /// Only in the Execution group; any other group throws before the cache is touched.
        /// </summary>
        public RunScriptGlobals Run
        {
            get
            {
                validateEventGroup(EventGroups.Execution);

                if (run == null)
                    run = new RunScriptGlobals(eventContext);

                return run;
            }
        }

        /// <summary>
        /// Allowed for TestInSuite and TestStandalone; reads the context's test directly, not
        /// through the cached Test object.
        /// </summary>
        public int TestId
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.Test.TestId;
            }
        }

        public TestScriptGlobals Test
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                if (test == null)
                    test = new TestScriptGlobals(eventContext);

                return test;
            }
        }

        /// <summary>
        /// This and the other TestResult members share the test-scope check, then read
        /// eventContext.TestResult on every call without caching.
        /// </summary>
        public long TestResultId
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.TestResult.TestResultId;
            }
        }

        public string TestResultComment
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.TestResult.Comment;
            }
        }

        public string TestResultException
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.TestResult.Exception;
            }
        }

        public int? TestResultMessageId
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.TestResult.MessageId;
            }
        }

        public string TestResultMessage
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

                return eventContext.TestResult.Message;
            }
        }

        /// <summary>
        /// Only during ExecutionFinished; any other event throws WrongEventException.
        /// </summary>
        public StatisticsScriptGlobals Statistics
        {
            get
            {
                validateEvent(Events.ExecutionFinished);

                if (statistics == null)
                    statistics = new StatisticsScriptGlobals(eventContext);

                return statistics;
            }
        }

        /// <summary>
        /// Exact float comparison: a SuccessRate of 100 gives true, while 99.9 gives false and
        /// makes Failed true.
        /// </summary>
        public bool Successful
        {
            get
            {
                validateEvent(Events.ExecutionFinished);

                return eventContext.Statistics.SuccessRate == 100f;
            }
        }

        public bool Failed
        {
            get
            {
                validateEvent(Events.ExecutionFinished);

                return eventContext.Statistics.SuccessRate < 100f;
            }
        }

        /// <summary>
        /// Uses the same exact check against 100 for Successful and maps every other rate to
        /// Failed; this property never yields Excepted.
        /// </summary>
        public Outcome Outcome
        {
            get
            {
                validateEvent(Events.ExecutionFinished);

                if (eventContext.Statistics.SuccessRate == 100f)
                    return Outcome.Successful;
                else
                    return Outcome.Failed;
            }
        }

        /// <summary>
        /// Allowed for Suite and TestInSuite, so a standalone test throws here.
        /// </summary>
        public int SuiteId
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.Suite);

                return eventContext.Suite.SuiteId;
            }
        }

        public SuiteScriptGlobals Suite
        {
            get
            {
                validateEventScope(EventScopes.TestInSuite, EventScopes.Suite);

                if (suite == null)
                    suite = new SuiteScriptGlobals(eventContext);

                return suite;
            }
        }

        /// <summary>
        /// Only in the Issues group. Returns null while the context has no issue list, and since
        /// the cache then stays null a later read tries again; once built, the list of wrappers is
        /// reused.
        /// </summary>
        public List<IssueScriptGlobals> Issues
        {
            get
            {
                validateEventGroup(EventGroups.Issues);

                if (issues == null && eventContext.Issues != null)
                    issues = eventContext.Issues.Select(i => new IssueScriptGlobals(eventContext, i)).ToList();

                return issues;
            }
        }

        /// <summary>
        /// Wraps the context's first issue, or returns null when its list is null or empty.
        /// </summary>
        public IssueScriptGlobals Issue
        {
            get
            {
                validateEventGroup(EventGroups.Issues);

                if (issue == null && eventContext.Issues != null && eventContext.Issues.Count >= 1)
                    issue = new IssueScriptGlobals(eventContext, eventContext.Issues.First());

                return issue;
            }
        }

        /// <summary>
        /// Takes the first parameter whose name matches case-insensitively under the invariant
        /// culture and returns its first set value, checked as integer, numeric, boolean, then
        /// string; a parameter holding ValueInteger 5 and ValueNumeric 5.0 returns the integer 5.
        /// Returns null when TestResult, its parameter list or a match is missing.
        /// </summary>
        public object GetTestResultParameter(string name)
        {
            validateEventScope(EventScopes.TestInSuite, EventScopes.TestStandalone);

            if (eventContext.TestResult != null && eventContext.TestResult.ParameterValues != null)
            {
                TestResultParameterValue parameterValue = eventContext.TestResult.ParameterValues.FirstOrDefault(p => p.Name.Equals(name, System.StringComparison.InvariantCultureIgnoreCase));

                if (parameterValue != null)
                {
                    if (parameterValue.ValueInteger.HasValue)
                        return parameterValue.ValueInteger.Value;

                    if (parameterValue.ValueNumeric.HasValue)
                        return parameterValue.ValueNumeric.Value;

                    if (parameterValue.ValueBoolean.HasValue)
                        return parameterValue.ValueBoolean.Value;

                    return parameterValue.ValueString;
                }
            }

            return null;
        }

        /// <summary>
        /// Passes when the context's group is among the expected ones, otherwise throws with the
        /// actual group and the expected list.
        /// </summary>
        private void validateEventGroup(params EventGroups[] expectedEventGroups)
        {
            if (expectedEventGroups.Contains(eventContext.EventGroup))
                return;

            throw new WrongEventGroupException(eventContext.EventGroup, expectedEventGroups);
        }

        private void validateEvent(params Events[] expectedEvents)
        {
            if (expectedEvents.Contains(eventContext.Event))
                return;

            throw new WrongEventException(eventContext.Event, expectedEvents);
        }

        /// <summary>
        /// A context without a scope always fails here, even if NA is expected.
        /// </summary>
        private void validateEventScope(params EventScopes[] expectedEventScopes)
        {
            if (eventContext.EventScope.HasValue && expectedEventScopes.Contains(eventContext.EventScope.Value))
                return;

            throw new WrongEventScopeException(eventContext.EventScope.GetValueOrDefault(), expectedEventScopes);
        }
    }
}
