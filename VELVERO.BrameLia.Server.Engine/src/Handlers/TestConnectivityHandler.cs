/*
 * Runs a connectivity test through the test engine for the command's datasource id, honoring its
 * cancellation token. It stores the engine's result on the command so the caller can read it once
 * HandleAsync completes.
 */
using System;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Commands;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public class TestConnectivityHandler : HandlerBase<TestConnectivityCommand>
    {
        private readonly ITestEngine testEngine;

        public TestConnectivityHandler(ITestEngine testEngine)
        {
            this.testEngine = testEngine;
        }

        public override async Task HandleAsync(CommandBase command)
        {
            // A command of another type gives null here and fails with a NullReferenceException on
            // first access.
            var testConnectivityCommand = command as TestConnectivityCommand;

            try
            {
                var result = await testEngine.TestConnectivityAsync(testConnectivityCommand.DatasourceId, testConnectivityCommand.CancellationTokenSource.Token).ConfigureAwait(true);
                testConnectivityCommand.Result = result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
