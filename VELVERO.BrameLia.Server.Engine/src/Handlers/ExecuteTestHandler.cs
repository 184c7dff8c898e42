/*
 * Handles an ExecuteTestCommand by passing its test id, run type and cancellation token to the
 * injected test engine. The command's own id goes along too, so the run can be tied back to the
 * command that started it.
 */
using VELVERO.BrameLia.Server.Engine.Commands;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public class ExecuteTestHandler : HandlerBase<ExecuteTestCommand>
    {
        private readonly ITestEngine testEngine;

        public ExecuteTestHandler(ITestEngine testEngine)
        {
            this.testEngine = testEngine;
        }

        public override async Task HandleAsync(CommandBase command)
        {
            ExecuteTestCommand executeTestCommand = command as ExecuteTestCommand;
            await testEngine.ExecuteTestAsync(executeTestCommand.TestId, executeTestCommand.RunType, command.Id, executeTestCommand.CancellationTokenSource.Token);
        }
    }
}
