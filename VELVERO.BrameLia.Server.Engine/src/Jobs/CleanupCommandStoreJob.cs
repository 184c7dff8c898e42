/*
 * Quartz job that asks the command dispatcher to clean up its command store and blocks until that
 * finishes. DisallowConcurrentExecution keeps Quartz from running two instances of this job detail
 * at the same time.
 */
using VELVERO.BrameLia.Server.Engine.Commands;
using Quartz;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    [DisallowConcurrentExecution]
    public class CleanupCommandStoreJob : IJob
    {
        private readonly ILogger logger;
        private readonly ICommandDispatcher commandDispatcher;
        private CancellationTokenSource cancellationTokenSource;
        public CleanupCommandStoreJob(ILogger logger, ICommandDispatcher commandDispatcher)
        {
            this.logger = logger;
            this.commandDispatcher = commandDispatcher;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            logger.Verbose("Executing CleanupCommandStore Job.");
            // The linked source is cancelled when Quartz cancels the job context, and Interrupt
            // can also cancel it on its own.
            cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            commandDispatcher.CleanupCommandStoreAsync(cancellationTokenSource.Token).Wait();
        }

        public void Interrupt()
        {
            logger.Debug("Interrupting the running CleanupCommandStore-Job.");
            // Skips cancelling when Execute has not run yet or cancellation was already requested.
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
