/*
 * Carries the outcome of validating an alert handler: a result code, a message, an exception and a
 * JSON payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public class AlertHandlerValidationResult
    {
        public AlertHandlerValidationResults Result { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public JObject Payload { get; set; }
    }
}
