using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Queries;
using Quartz;
using Serilog;
using System.Threading;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    [DisallowConcurrentExecution]
    public class CleanupCommandStoreJob : IJob, IInterruptableJob
    {
        private readonly ILogger logger;
        private readonly ICommandDispatcher commandDispatcher;
        private CancellationTokenSource cancellationTokenSource;
        public CleanupCommandStoreJob(ILogger logger, ICommandDispatcher commandDispatcher)
        {
            this.logger = logger;
            this.commandDispatcher = commandDispatcher;
        }

        public void Execute(IJobExecutionContext context)
        {
            logger.Verbose("Executing CleanupCommandStore Job.");
            cancellationTokenSource = new CancellationTokenSource();
            commandDispatcher.CleanupCommandStoreAsync(cancellationTokenSource.Token).Wait();
        }

        public void Interrupt()
        {
            logger.Debug("Interrupting the running CleanupCommandStore-Job.");
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
