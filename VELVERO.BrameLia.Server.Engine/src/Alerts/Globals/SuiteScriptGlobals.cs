/*
 * Reads the suite's id, name and description from the context on each access; AlertScriptGlobals
 * builds it only for Suite or TestInSuite scopes.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class SuiteScriptGlobals
    {
        private readonly EventContext eventContext;

        public SuiteScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        public int SuiteId => eventContext.Suite.SuiteId;

        public string Name => eventContext.Suite.Name;

        public string Description => eventContext.Suite.Description;
    }
}
