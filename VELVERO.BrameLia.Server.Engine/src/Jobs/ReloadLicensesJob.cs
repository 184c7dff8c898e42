/*
 * Quartz job that reloads every license file through the licensing context and blocks until the
 * reload completes. DisallowConcurrentExecution prevents overlapping runs of the same job detail.
 */
using VELVERO.BrameLia.Server.Engine.Services;
using Quartz;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    [DisallowConcurrentExecution]
    public class ReloadLicensesJob : IJob
    {
        private readonly ILogger logger;
        private readonly Licensing.ILicensingContext licensingContext;
        private CancellationTokenSource cancellationTokenSource;
        public ReloadLicensesJob(ILogger logger, Licensing.ILicensingContext licensingContext)
        {
            this.logger = logger;
            this.licensingContext = licensingContext;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            logger.Verbose("Executing ReloadLicenses Job.");
            // Linked to the Quartz token, so both scheduler cancellation and Interrupt cancel the
            // token passed to ReloadAsync.
            cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            licensingContext.ReloadAsync(cancellationTokenSource.Token).Wait();
        }

        public void Interrupt()
        {
            logger.Debug("Interrupting the running ReloadLicenses-Job.");
            // The source is null until Execute has run once, and an already cancelled source is
            // not cancelled again.
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
