using VELVERO.BrameLia.Server.Engine.Services;
using Quartz;
using Serilog;
using System.Threading;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    [DisallowConcurrentExecution]
    public class ReloadLicensesJob : IJob, IInterruptableJob
    {
        private readonly ILogger logger;
        private readonly Licensing.ILicensingContext licensingContext;
        private CancellationTokenSource cancellationTokenSource;
        public ReloadLicensesJob(ILogger logger, Licensing.ILicensingContext licensingContext)
        {
            this.logger = logger;
            this.licensingContext = licensingContext;
        }

        public void Execute(IJobExecutionContext context)
        {
            logger.Verbose("Executing ReloadLicenses Job.");
            cancellationTokenSource = new CancellationTokenSource();
            licensingContext.ReloadAsync(cancellationTokenSource.Token).Wait();
        }

        public void Interrupt()
        {
            logger.Debug("Interrupting the running ReloadLicenses-Job.");
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
