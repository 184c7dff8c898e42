/*
 * Runs a transient probe through the test engine, using the command's probe id, row count and
 * cancellation token. It stores the result on the command so the caller can read it after
 * HandleAsync finishes.
 */
using System;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Commands;

namespace VELVERO.BrameLia.Server.Engine.Handlers
{
    public class TakeProbeTransientHandler : HandlerBase<TakeProbeTransientCommand>
    {
        private readonly ITestEngine testEngine;

        public TakeProbeTransientHandler(ITestEngine testEngine)
        {
            this.testEngine = testEngine;
        }

        public override async Task HandleAsync(CommandBase command)
        {
            // A command of another type gives null here and fails with a NullReferenceException on
            // first access.
            var take = command as TakeProbeTransientCommand;

            try
            {
                var result = await testEngine.TakeProbeV3Async(take.ProbeId, take.TakeRows, take.CancellationTokenSource.Token).ConfigureAwait(true);
                // The as cast yields null when the engine returns a result of another type.
                take.Result = result as Results.TakeProbeTransientResult;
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
