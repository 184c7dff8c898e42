using Quartz;
using Serilog;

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

        public void JobExecutionVetoed(IJobExecutionContext context)
        {
        }

        public void JobToBeExecuted(IJobExecutionContext context)
        {
            logger.Information("The job {Key} is about to be executed with FireInstanceId {FireInstanceId}.", context.JobDetail.Key, context.FireInstanceId);
        }

        public void JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException)
        {
            if (jobException == null)
            {
                logger.Information("The job {Key} with FireInstanceId {FireInstanceId} succeeded.", context.JobDetail.Key, context.FireInstanceId);
            }
            else
            {
                logger.Error(jobException, "The job {Key} with FireInstanceId {FireInstanceId} failed.", context.JobDetail.Key, context.FireInstanceId);
            }
        }
    }
}
