/*
 * Wraps a built WebhookMessage together with the alert action id. When serialized, these two
 * become the top-level JSON properties, alertActionId and message.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Services;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageContainer
    {
        public Guid AlertActionId { get; set; }
        public WebhookMessage Message { get; set; }

        /// <summary>
        /// The alert action id is passed through unchanged; building the message itself is left
        /// entirely to WebhookMessage.BuildAsync.
        /// </summary>
        public static async Task<WebhookMessageContainer> BuildAsync(Guid alertActionId, EventContext eventContext, Instance instance, ITestService testService)
        {
            var message = await WebhookMessage.BuildAsync(eventContext, instance, testService);
            return new WebhookMessageContainer
            {
                AlertActionId = alertActionId,
                Message = message
            };
        }
    }
}
