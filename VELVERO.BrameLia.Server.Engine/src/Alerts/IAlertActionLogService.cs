/*
 * Contract for recording how each alert action went, keyed by action id and handler type, with a
 * JSON payload built from the alert, handler and trigger.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public interface IAlertActionLogService
    {
        Task<AlertActionLog> LogAsync(AlertActionLog log);

        /// <summary>
        /// attempt defaults to 1 for a first try.
        /// </summary>
        Task<AlertActionLog> LogSuccessAsync(JObject payload, Guid alertActionId, Type alertHandlerType, int attempt = 1);

        Task<AlertActionLog> LogFailureAsync(JObject payload, Exception exception, Guid alertActionId, Type alertHandlerType, int attempt = 1);

        Task<JObject> BuildBasicPayloadAsync(Alert alert, AlertHandler handler, AlertTrigger trigger);
    }
}
