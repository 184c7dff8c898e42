/*
 * Quartz job factory that creates each job by resolving its JobType from the Autofac component
 * context, so jobs get their constructor dependencies injected. An unregistered type or a failed
 * resolution is logged as Fatal and rethrown as JobExecutionException.
 */
using Autofac;
using Quartz;
using Quartz.Spi;
using Serilog;
using System;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    public class IoCJobFactory : IJobFactory
    {
        private readonly ILogger logger;
        private readonly IComponentContext componentContext;
        public IoCJobFactory(ILogger logger, IComponentContext componentContext)
        {
            this.logger = logger;
            this.componentContext = componentContext;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // Checking the registration first gives a distinct message for a missing registration
            // instead of Autofac's resolution error.
            if (!componentContext.IsRegistered(bundle.JobDetail.JobType))
            {
                logger.Fatal("There is no Job registered for the type {Name}!", bundle.JobDetail.JobType.Name);
                throw new JobExecutionException($"There is no Job registered for the type {bundle.JobDetail.JobType.Name}!");
            }

            try
            {
                return (IJob)componentContext.Resolve(bundle.JobDetail.JobType);
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "The job-type {Name} couldn't be instanciated!", bundle.JobDetail.JobType.Name);
                throw new JobExecutionException($"The job-type {bundle.JobDetail.JobType.Name} couldn't be instanciated!", ex);
            }
        }

        /// <summary>
        /// Does nothing, so returned job instances are not disposed here.
        /// </summary>
        public void ReturnJob(IJob job)
        {
        }
    }
}
