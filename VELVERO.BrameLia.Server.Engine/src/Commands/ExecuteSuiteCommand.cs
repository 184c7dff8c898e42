using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Executes a suite by its control script.
    /// </summary>
    public class ExecuteSuiteCommand : CommandBase
    {
        public int SuiteId { get; set; }

        public RunTypeEnum RunType { get; set; }
    }
}
