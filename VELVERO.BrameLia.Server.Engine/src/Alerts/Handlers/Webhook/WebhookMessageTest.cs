/*
 * Reduces a Test to its id and name for the tests list of the webhook payload.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageTest
    {
        public int TestId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns a task that has already completed, with no lookup.
        /// </summary>
        public static Task<WebhookMessageTest> BuildAsync(Test test)
        {
            var result = new WebhookMessageTest
            {
                TestId = test.TestId,
                Name = test.Name,
            };
            return Task.FromResult(result);
        }
    }
}
