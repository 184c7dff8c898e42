/*
 * Assembles the webhook payload from an EventContext, keeping a section only when the context
 * supplies data for it. Collections that end up empty are set to null so that the camelCase
 * serializer drops them. Single-item fields on the context take priority over lists derived from
 * the run. Test names are loaded through ITestService when the context gives only results.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessage
    {
        public string EventGroup { get; set; }
        public string Event { get; set; }
        public string EventScope { get; set; }
        public WebhookMessageEnvironment Environment { get; set; }
        public WebhookMessageRun Run { get; set; }
        public WebhookMessageStatistics Statistics { get; set; }
        public WebhookMessageSuite Suite { get; set; }
        public List<WebhookMessageTest> Tests { get; set; }
        public List<WebhookMessageTestResult> TestResults { get; set; }
        public List<WebhookMessageIssue> Issues { get; set; }

        /// <summary>
        /// Leaves Run, Statistics and Suite null when the context lacks them.
        /// </summary>
        public static async Task<WebhookMessage> BuildAsync(EventContext eventContext, Instance instance, ITestService testService)
        {
            var environment = await WebhookMessageEnvironment.BuildAsync(instance);

            WebhookMessageSuite suite = null;
            if (eventContext.Suite != null)
            {
                suite = await WebhookMessageSuite.BuildAsync(eventContext.Suite);
            }

            // eventContext.TestResult ?? eventContext.Run.TestResults
            List<WebhookMessageTestResult> testResults = null;
            // A single TestResult on the context replaces the run's full result list; the run's
            // list is used only when there is no single result.
            if (eventContext.TestResult != null)
            {
                testResults = new List<WebhookMessageTestResult>
                {
                    await WebhookMessageTestResult.BuildAsync(eventContext.TestResult)
                };
            }
            else if (eventContext.Run != null && eventContext.Run.TestResults != null)
            {
                // Each per-item builder returns a task that has already completed, so reading
                // .Result here does not wait.
                testResults = eventContext.Run.TestResults.Select(tr => WebhookMessageTestResult.BuildAsync(tr).Result).ToList();
                if (testResults.Count == 0)
                {
                    testResults = null;
                }
            }

            WebhookMessageStatistics stats = null;
            if (eventContext.Statistics != null)
            {
                stats = await WebhookMessageStatistics.BuildAsync(eventContext.Statistics);
            }

            // eventContext.Test ?? testResults[].Test
            List<WebhookMessageTest> tests = null;
            // Without a single Test on the context, tests are derived from the results. For
            // example, results with TestIds 4, 4 and 7 lead to one lookup for [4, 7].
            if (eventContext.Test != null)
            {
                tests = new List<WebhookMessageTest>
                {
                    await WebhookMessageTest.BuildAsync(eventContext.Test)
                };
            }
            else if (testResults != null)
            {
                var testIds = testResults.Select(tr => tr.TestId).Distinct().ToList();
                if (testIds.Count > 0)
                {
                    var dbTests = await testService.GetTestsAsync(testIds.ToArray());
                    tests = dbTests.Select(t => WebhookMessageTest.BuildAsync(t).Result).ToList();
                }
            }

            WebhookMessageRun run = null;
            if (eventContext.Run != null)
            {
                run = await WebhookMessageRun.BuildAsync(eventContext.Run);
            }

            List<WebhookMessageIssue> issues = null;
            // An empty issue list is set to null, in the same way as the test result list above.
            if (eventContext.Issues != null)
            {
                issues = eventContext.Issues.Select(t => WebhookMessageIssue.BuildAsync(t).Result).ToList();
                if (issues.Count == 0)
                {
                    issues = null;
                }
            }

            // Enum names are upper-cased. EventScope uses ?. so that a missing scope becomes null
            // and is omitted from the JSON.
            return new WebhookMessage
            {
                EventGroup = eventContext.EventGroup.ToString().ToUpper(),
                Event = eventContext.Event.ToString().ToUpper(),
                EventScope = eventContext.EventScope?.ToString().ToUpper(),
                Environment = environment,
                Run = run,
                Statistics = stats,
                Suite = suite,
                Tests = tests,
                TestResults = testResults,
                Issues = issues
            };
        }
    }
}
