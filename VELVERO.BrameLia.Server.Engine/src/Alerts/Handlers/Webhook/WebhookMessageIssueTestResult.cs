/*
 * Reduces one link between an issue and a test result to the result id, the time of the link and
 * the test id.
 */
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    public class WebhookMessageIssueTestResult
    {
        public long TestResultId { get; set; }
        public DateTime CreatedAt { get; set; }
        public int TestId { get; set; }

        public static Task<WebhookMessageIssueTestResult> BuildAsync(IssueTestResult issueTestResult)
        {
            // TestId is read through the nested TestResult, so that navigation must be loaded, or
            // this throws.
            var result = new WebhookMessageIssueTestResult
            {
                TestResultId = issueTestResult.TestResultId,
                CreatedAt = issueTestResult.CreatedAt,
                TestId = issueTestResult.TestResult.TestId
            };
            return Task.FromResult(result);
        }
    }
}
