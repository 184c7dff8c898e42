/*
 * Reduces a Suite to its id and name for the suite section of the webhook payload.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageSuite
    {
        public int SuiteId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns a task that has already completed, with no lookup.
        /// </summary>
        public static Task<WebhookMessageSuite> BuildAsync(Suite suite)
        {
            var result = new WebhookMessageSuite
            {
                SuiteId = suite.SuiteId,
                Name = suite.Name,
            };
            return Task.FromResult(result);
        }
    }
}
