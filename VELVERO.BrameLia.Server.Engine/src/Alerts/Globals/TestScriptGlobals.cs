/*
 * Reads the test's id, name and description from the context on each access, for TestInSuite or
 * TestStandalone scopes.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class TestScriptGlobals
    {
        private readonly EventContext eventContext;

        public TestScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        public int TestId => eventContext.Test.TestId;

        public string Name => eventContext.Test.Name;

        public string Description => eventContext.Test.Description;

        /// <summary>
        /// Reads through Test.Method, so a null Method throws a NullReferenceException here.
        /// </summary>
        public string MethodUniqueName => eventContext.Test.Method.UniqueName;
    }
}
