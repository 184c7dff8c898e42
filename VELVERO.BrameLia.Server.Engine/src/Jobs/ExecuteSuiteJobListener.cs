/*
 * Quartz job listener that logs each job's start and outcome with its job key and fire instance
 * id. The start and success are logged at Information level. A failure is logged at Error level
 * with the JobExecutionException attached. Vetoed executions are not logged.
 */
using Quartz;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    public class ExecuteSuiteJobListener : IJobListener
    {
        private readonly ILogger logger;

        public ExecuteSuiteJobListener(ILogger logger)
        {
            this.logger = logger;
        }

        public string Name
        {
            get
            {
                return "Job Listener";
            }
        }

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            // Serilog message template: Key and FireInstanceId are captured as named properties,
            // not only as text.
            logger.Information("The job {Key} is about to be executed with FireInstanceId {FireInstanceId}.", context.JobDetail.Key, context.FireInstanceId);
            return Task.CompletedTask;
        }

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            // Quartz passes null here when the job finished without throwing. ExecuteSuiteJob
            // wraps its failures in JobExecutionException, so they arrive here as a non-null
            // value.
            if (jobException == null)
            {
                logger.Information("The job {Key} with FireInstanceId {FireInstanceId} succeeded.", context.JobDetail.Key, context.FireInstanceId);
            }
            else
            {
                logger.Error(jobException, "The job {Key} with FireInstanceId {FireInstanceId} failed.", context.JobDetail.Key, context.FireInstanceId);
            }
            return Task.CompletedTask;
        }
    }
}
