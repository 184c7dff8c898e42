/*
 * Handles an ExecuteSuiteCommand by passing its suite id, run type and cancellation token to the
 * injected test engine. The command's own id goes along too, so the engine's run can be tied back
 * to the command that started it.
 */
using VELVERO.BrameLia.Server.Engine.Commands;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public class ExecuteSuiteHandler : HandlerBase<ExecuteSuiteCommand>
    {
        private readonly ITestEngine testEngine;

        public ExecuteSuiteHandler(ITestEngine testEngine)
        {
            this.testEngine = testEngine;
        }

        public override async Task HandleAsync(CommandBase command)
        {
            ExecuteSuiteCommand executeSuiteCommand = command as ExecuteSuiteCommand;
            await testEngine.ExecuteSuiteAsync(executeSuiteCommand.SuiteId, executeSuiteCommand.RunType, command.Id, executeSuiteCommand.CancellationTokenSource.Token);
        }
    }
}
