/*
 * Reuses the webhook alert handler unchanged, passing its four dependencies straight to the base
 * constructor. It only changes the handler identifier to "MAKE" and the licence feature that gates
 * it.
 */
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using ILogger = Serilog.ILogger;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Make
{
    public class MakeAlertHandlerImplementation : WebhookAlertHandlerImplementation
    {
        public MakeAlertHandlerImplementation(ILogger logger, IAlertActionLogService alertActionLogService, ITestService testService, IInstanceService instanceService) : base(logger, alertActionLogService, testService, instanceService)
        {
        }

        public override string Identifier => "MAKE";
        /// <summary>
        /// Gated by the same PowerAutomateIntegration feature as the Power Automate handler, so one
        /// licence feature enables both handlers.
        /// </summary>
        public override Feature RequiredFeature => Feature.PowerAutomateIntegration;
    }
}
