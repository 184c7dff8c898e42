/*
 * Converts a domain Run into the run section of the webhook payload.
 */
using VELVERO.BrameLia.Server.Domain;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    internal class WebhookMessageRun
    {
        public long RunId { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string RunType { get; set; }
        public string RunScope { get; set; }
        public int? RunScopeIdentifier { get; set; }

        public static Task<WebhookMessageRun> BuildAsync(Run run)
        {
            // The scope and type ids are cast to their enums and upper-cased; an id with no
            // matching member prints as its digits. Both RunScope and RunType must be loaded.
            var result = new WebhookMessageRun
            {
                RunId = run.RunId,
                StartedAt = run.StartedAt,
                FinishedAt = run.FinishedAt,
                RunScope = ((RunScopeEnum)run.RunScope.RunScopeId).ToString().ToUpper(),
                RunScopeIdentifier = run.RunScopeIdentifier,
                RunType = ((RunTypeEnum)run.RunType.RunTypeId).ToString().ToUpper()
            };
            return Task.FromResult(result);
        }
    }
}
