/*
 * Copies the run statistics counters and success rate, field by field, into the statistics section
 * of the webhook payload.
 */
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageStatistics
    {
        public float SuccessRate { get; set; }
        public int ExecutedCount { get; set; }
        public int SuccessfulCount { get; set; }
        public int FailedCount { get; set; }
        public int ErrorCount { get; set; }

        /// <summary>
        /// No values are computed here; SuccessRate is passed on exactly as Statistics provides it.
        /// </summary>
        public static Task<WebhookMessageStatistics> BuildAsync(Statistics statistics)
        {
            var result = new WebhookMessageStatistics
            {
                ErrorCount = statistics.ErrorCount,
                ExecutedCount = statistics.ExecutedCount,
                SuccessfulCount = statistics.SuccessfulCount,
                SuccessRate = statistics.SuccessRate,
                FailedCount = statistics.FailedCount
            };
            return Task.FromResult(result);
        }
    }
}
