/*
 * Settable frontend URL and display name for scripts; AlertScriptGlobals.Environment builds it
 * lazily in any event.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class EnvironmentScriptGlobals
    {
        private readonly EventContext eventContext;

        public EnvironmentScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        public string FrontendUrl { get; set; }

        public string DisplayName { get; set; }
    }
}
