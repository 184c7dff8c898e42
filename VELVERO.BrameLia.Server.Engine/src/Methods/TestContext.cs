/*
 * Carries the test result that a method implementation evaluates.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Scripting;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public class TestContext
    {
        public TestResult TestResult { get; set; }
    }
}
