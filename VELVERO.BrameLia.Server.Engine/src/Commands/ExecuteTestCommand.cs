/*
 * Holds the id of the test to run and the run type, which can be set by name from command inputs.
 */
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Executes a test.
    /// </summary>
    public class ExecuteTestCommand : CommandBase
    {
        public int TestId { get; set; }

        public RunTypeEnum RunType { get; set; }
    }
}
