/*
 * Records each attempt of an alert action as an AlertActionLog row, saved at once through the
 * DomainContext and then traced at verbose level. LogSuccessAsync and LogFailureAsync fill in the
 * status, attempt number, handler type name and UTC time, and both end in LogAsync. The failure
 * path first nests the exception chain into the payload. BuildBasicPayloadAsync gives the JSON
 * with the alert, handler and trigger ids that a caller can pass in as that payload.
 */
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// Writes the outcome of the attempts of alert actions to the AlertActionLogs.
    /// </summary>
    public class AlertActionLogService : IAlertActionLogService
    {
        private readonly ILogger logger;
        private readonly DomainContext domainContext;

        public AlertActionLogService(ILogger logger, DomainContext domainContext)
        {
            this.logger = logger;
            this.domainContext = domainContext;
        }

        public async Task<AlertActionLog> LogAsync(AlertActionLog log)
        {
            await domainContext.AlertActionLogs.AddAsync(log);
            // Saves right away so each attempt is stored as soon as it is logged, together with
            // any other changes pending on the same context.
            await domainContext.SaveChangesAsync();

            logger.Verbose("Alert action logged (AlertActionId:{AlertActionId}, AttemptNumber:{AttemptNumber}, Status:{Status})", log.AlertActionId, log.AttemptNumber, log.Status);

            return log;
        }

        public async Task<AlertActionLog> LogSuccessAsync(JObject payload, Guid alertActionId, Type alertHandlerType, int attempt = 1)
        {
            return await LogAsync(new AlertActionLog
            {
                AlertActionId = alertActionId,
                AttemptNumber = attempt,
                AlertHandlerType = alertHandlerType.FullName,
                Status = AlertActionLogStatus.Success,
                CreatedAt = DateTime.UtcNow,
                Payload = payload
            });
        }

        public async Task<AlertActionLog> LogFailureAsync(JObject payload, Exception exception, Guid alertActionId, Type alertHandlerType, int attempt = 1)
        {
            // A null payload becomes an empty object so the exception chain still has a root; a
            // given payload is changed in place, and that same object is stored.
            var logPayload = payload ?? new JObject();

            // chain the exception and its inner exceptions into the payload
            var currentException = exception;
            var currentJObject = logPayload;
            while (currentException != null)
            {
                var nextJException = new JObject(
                    new JProperty("type", currentException.GetType().FullName),
                    new JProperty("message", currentException.Message),
                    new JProperty("stackTrace", currentException.StackTrace)
                );
                // Each exception nests under the previous one's "exception" key, e.g. an outer
                // error with one inner error gives payload.exception.exception; a payload that
                // already holds an "exception" key makes Add throw.
                currentJObject.Add(new JProperty("exception", nextJException));
                currentJObject = nextJException;
                currentException = currentException.InnerException;
            }

            return await LogAsync(new AlertActionLog
            {
                AlertActionId = alertActionId,
                AttemptNumber = attempt,
                AlertHandlerType = alertHandlerType.FullName,
                Status = AlertActionLogStatus.Fail,
                CreatedAt = DateTime.UtcNow,
                Payload = logPayload
            });
        }

        public Task<JObject> BuildBasicPayloadAsync(Alert alert, AlertHandler handler, AlertTrigger trigger)
        {
            var payload = new JObject(
                new JProperty("alert", new JObject(
                    new JProperty("alertId", alert.AlertId),
                    new JProperty("name", alert.Name)
                )),
                new JProperty("handler", new JObject(
                    new JProperty("alertHandlerId", handler.AlertHandlerId),
                    new JProperty("handlerType", handler.HandlerType)
                )),
                new JProperty("trigger", new JObject(
                    new JProperty("alertTriggerId", trigger.AlertTriggerId)
                ))
            );

            // Nothing here awaits, so the finished JSON is wrapped in a completed task.
            return Task.FromResult(payload);
        }
    }
}
