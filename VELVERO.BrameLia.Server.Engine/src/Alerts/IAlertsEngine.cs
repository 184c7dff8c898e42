/*
 * Contract for managing stored alerts: setting the engine up, reading alerts with or without
 * details, changing and removing them, and moving old alerts to the current form.
 */
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public interface IAlertsEngine
    {
        void Initialize();

        Task<IList<Alert>> GetAllAlertsAsync(bool includeDetails);

        Task<Alert> GetAlertByIdAsync(int alertId);

        Task<Alert> CreateAlertAsync(Alert alert, CancellationToken cancellationToken);

        /// <summary>
        /// Builds a webhook alert from plain values: the handler identifier, a trigger template and
        /// graph, and the target URL and HTTP method.
        /// </summary>
        Task<Alert> CreateWebhookAlertAsync(string name, string description, string handlerIdentifier, string triggerTemplate, JObject triggerGraph, string webhookUrl, string webhookMethod, CancellationToken cancellationToken);

        Task<Alert> UpdateAlertAsync(Alert alert, CancellationToken cancellationToken);

        Task DeleteAlertAsync(int alertId);

        Task MigrateOldAlertsAsync();
    }
}
