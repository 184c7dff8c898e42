/*
 * Copies the display settings of an Instance into the environment section of the webhook message.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    public class WebhookMessageEnvironment
    {
        public string FrontendUrl { get; set; }
        public string DisplayName { get; set; }
        public string HeaderBgColor { get; set; }

        /// <summary>
        /// Completes synchronously, through Task.FromResult, to match the async shape of the other
        /// builders.
        /// </summary>
        public static Task<WebhookMessageEnvironment> BuildAsync(Instance instance)
        {
            var environment = new WebhookMessageEnvironment
            {
                FrontendUrl = instance.FrontendUrl,
                DisplayName = instance.DisplayName,
                HeaderBgColor = instance.HeaderBgColor
            };
            return Task.FromResult(environment);
        }
    }
}
