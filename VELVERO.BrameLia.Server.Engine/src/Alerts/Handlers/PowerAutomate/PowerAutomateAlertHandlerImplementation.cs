/*
 * Reuses the webhook alert handler unchanged, forwarding its four dependencies to the base
 * constructor. It only overrides the identifier, "POWERAUTOMATE", and the licence feature that
 * must be enabled before it can be used.
 */
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using ILogger = Serilog.ILogger;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.PowerAutomate
{
    public class PowerAutomateAlertHandlerImplementation : WebhookAlertHandlerImplementation
    {
        public PowerAutomateAlertHandlerImplementation(ILogger logger, IAlertActionLogService alertActionLogService, ITestService testService, IInstanceService instanceService) : base(logger, alertActionLogService, testService, instanceService)
        {
        }

        public override string Identifier => "POWERAUTOMATE";
        public override Feature RequiredFeature => Feature.PowerAutomateIntegration;
    }
}
