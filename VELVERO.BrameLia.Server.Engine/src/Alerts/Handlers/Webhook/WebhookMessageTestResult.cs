/*
 * Flattens one TestResult into the test results list of the webhook payload, placing the test name
 * and the status name next to the raw result fields.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageTestResult
    {
        public long TestResultId { get; set; }
        public int TestId { get; set; }
        public string TestName { get; set; }
        public int ExecutionSequence { get; set; }
        public string Comment { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public int? MessageId { get; set; }
        public string Exception { get; set; }
        /// <summary>
        /// Only reports whether a payload exists; the payload XML itself is never included in the
        /// message.
        /// </summary>
        public bool HasPayload { get; set; }

        public static Task<WebhookMessageTestResult> BuildAsync(TestResult testResult)
        {
            // Test and Status must be loaded, because Test.Name and the status id are read through
            // them. The status id is cast to TestResultStatusEnum and upper-cased, and an id with
            // no matching member prints as digits.
            var result = new WebhookMessageTestResult
            {
                TestId = testResult.TestId,
                TestName = testResult.Test.Name,
                Comment = testResult.Comment,
                Exception = testResult.Exception,
                ExecutionSequence = testResult.ExecutionSequence,
                Message = testResult.Message,
                MessageId = testResult.MessageId,
                TestResultId = testResult.TestResultId,
                HasPayload = !string.IsNullOrEmpty(testResult.PayloadXmlString),
                Status = ((TestResultStatusEnum)testResult.Status.TestResultStatusId).ToString().ToUpper()
            };

            return Task.FromResult(result);
        }
    }
}
