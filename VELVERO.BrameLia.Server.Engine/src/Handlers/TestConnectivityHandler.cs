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
            var take = command as TestConnectivityCommand;

            try
            {
                var result = await testEngine.TestConnectivityAsync(take.DatasourceId, take.CancellationTokenSource.Token).ConfigureAwait(true);
                take.Result = result;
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
