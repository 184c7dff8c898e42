/*
 * Carries the sender and current recipient names and addresses alongside the alert script globals,
 * so e-mail templates can render them.
 */
#nullable enable
using VELVERO.BrameLia.Server.Engine.Alerts.Globals;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public class EmailScriptGlobals : AlertScriptGlobals
    {
        public EmailScriptGlobals(EventContext eventContext) : base(eventContext) { }

        public string? FromAddress { get; set; }

        public string? FromName { get; set; }

        public string? ToAddress { get; set; }

        public string? ToName { get; set; }
    }
}
