/*
 * Keeps a Quartz scheduler in step with the suite schedulings stored for each suite, and adds two
 * fixed system jobs. The constructor runs initialize, which subscribes to scheduling messages,
 * starts the scheduler, schedules the system jobs and then one cron job for each active scheduling
 * of every suite. After that, created, changed and deleted messages add, rebuild or remove single
 * jobs. Each job is identified by a key built from suite id and scheduling id in the
 * "SuiteSchedulings" group. Database reads go through an ISuiteService resolved from a short-lived
 * child lifetime scope per operation, and every method shares the scheduler field once initialize
 * has set it.
 */
using Autofac;
using VELVERO.BrameLia.Common.Configuration;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Common.Logging;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Jobs;
using VELVERO.BrameLia.Server.Engine.Messages;
using VELVERO.BrameLia.Server.Engine.Services;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    /// The engine that executes the suites and all necessary tasks.
    /// </summary>
    public class SchedulerEngine : IDisposable
    {
        /// <summary>
        /// Parent scope from which each load opens a child scope, so the resolved ISuiteService and
        /// its dependencies are disposed when that operation ends.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        private readonly IEnvironmentInfo environmentInfo;
        /// <summary>
        /// Used only to resolve the keyed job listener for suite jobs.
        /// </summary>
        private readonly IComponentContext componentContext;
        private readonly ILogger logger;
        private readonly IJobFactory jobFactory;
        /// <summary>
        /// It cannot be readonly because initialize, not the constructor body itself, assigns it;
        /// afterwards it is shared by all scheduling, removal and Dispose calls.
        /// </summary>
        private IScheduler scheduler;
        private readonly IMessenger messenger;
        private readonly IOptions<DatabaseOptions> databaseOptions;

        /// <summary>
        /// The constructor for the <see cref="SchedulerEngine"/> class.
        /// </summary>
        /// <param name="componentContext">The current component context to locate dependencies.</param>
        /// <param name="lifetimeScope">The current lifetimescope to create new child instances.</param>
        /// <param name="logger">A logger instance.</param>
        /// <param name="jobFactory">Is used to create a job for a job execution context.</param>
        public SchedulerEngine(IComponentContext componentContext, ILifetimeScope lifetimeScope, ILogger logger,
            IOptions<DatabaseOptions> databaseOptions, IJobFactory jobFactory, IMessenger messenger, IEnvironmentInfo environmentInfo)
        {
            this.lifetimeScope = lifetimeScope;
            this.componentContext = componentContext;
            this.logger = logger;
            this.databaseOptions = databaseOptions;
            this.messenger = messenger;
            this.jobFactory = jobFactory;
            this.environmentInfo = environmentInfo;

            // The @ operator makes Serilog log the properties of environmentInfo as a structured
            // object rather than its ToString value.
            this.logger.Information("environmentInfo: {@environmentInfo}", environmentInfo);

            // All setup, including loading suites from the database, runs synchronously here, so
            // the constructor blocks until the initial jobs are scheduled or the failure is
            // logged.
            initialize();
        }

        // Initializes the engine.
        private void initialize()
        {
            logger.Information("Initializing SchedulerEngine.");

            // Subscriptions are made before the scheduler exists; the handlers read the scheduler
            // field only when a message arrives.
            initializeObservers();

            scheduler = new StdSchedulerFactory().GetScheduler().Result;
            // Lets Quartz create ExecuteSuiteJob and the system jobs through the injected factory
            // instead of their parameterless constructors.
            scheduler.JobFactory = jobFactory;

            // register listeners
            var suiteJobListener = componentContext.ResolveKeyed<IJobListener>("ExecuteSuite");
            // The listener only sees jobs in the "SuiteSchedulings" group, the same group string
            // buildSuiteJobKey uses, so the two must stay equal for suite runs to reach it; the
            // system jobs in group "System" are not matched.
            scheduler.ListenerManager.AddJobListener(suiteJobListener, GroupMatcher<JobKey>.GroupEquals("SuiteSchedulings"));

            // Start is called before jobs are added; Quartz accepts jobs on a running scheduler
            // and fires them once their triggers are due.
            scheduler.Start().Wait();

            try
            {
                // Any exception from the system jobs or from loading suites is caught below and
                // only logged, so the engine is still constructed, with some or all jobs possibly
                // missing.
                this.scheduleSystemJobs();

                // load all active schedulings and schedule the testruns
                loadAllSuitesAsync().Wait();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception occured while initially scheduling all jobs.");
            }
        }

        private void initializeObservers()
        {
            // Each message type below is picked out with OfType from this one stream of
            // SuiteSchedulingMessage.
            var suiteSchedulingObserver = messenger.GetObserver<SuiteSchedulingMessage>(cache: true);

            suiteSchedulingObserver.OfType<SuiteSchedulingCreated>()
                .Subscribe(async msg => await handleSuiteSchedulingCreatedMessage(msg));

            suiteSchedulingObserver.OfType<SuiteSchedulingChanged>()
                .Subscribe(async msg =>
                {
                    // Only a change to CronExpression or IsActive causes work, and both branches
                    // end in the same reload, so a message that names both properties is handled
                    // once by the first branch; changes to other properties are ignored.
                    if (msg.ChangedProperties.Contains(nameof(SuiteScheduling.CronExpression)))
                    {
                        await handleSuiteSchedulingCronExpressionChangedMessage(msg);
                    }
                    else if (msg.ChangedProperties.Contains(nameof(SuiteScheduling.IsActive)))
                    {
                        await handleSuiteSchedulingIsActiveChangedMessage(msg);
                    }
                });

            suiteSchedulingObserver.OfType<SuiteSchedulingDeleted>()
                .Subscribe(async msg => await handleSuiteSchedulingDeletedMessage(msg));
        }

        private async Task handleSuiteSchedulingCreatedMessage(SuiteSchedulingCreated message)
        {
            logger.Debug("SuiteScheduling {SuiteSchedulingId} was created.", message.SuiteSchedulingId);

            // Failures end here as a log entry; the exception does not propagate into the message
            // stream.
            try
            {
                await this.scheduleSuiteSchedulingAsync(message.SuiteId, message.SuiteSchedulingId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "The creation of SuiteScheduling {SuiteSchedulingId} couldn't be handled.", message.SuiteSchedulingId);
            }
        }

        private async Task handleSuiteSchedulingDeletedMessage(SuiteSchedulingDeleted message)
        {
            logger.Debug("SuiteScheduling {SuiteSchedulingId} was deleted.", message.SuiteSchedulingId);

            // Removing a job that was never scheduled, for example for an inactive scheduling,
            // does nothing because removeSuiteSchedulingAsync checks existence first.
            await this.removeSuiteSchedulingAsync(message.SuiteId, message.SuiteSchedulingId);
        }

        private async Task handleSuiteSchedulingCronExpressionChangedMessage(SuiteSchedulingChanged message)
        {
            logger.Debug("CronExpression of SuiteScheduling {SuiteSchedulingId} was changed.", message.SuiteSchedulingId);

            try
            {
                // A reload deletes the old job and trigger and builds new ones, so the new cron
                // expression takes effect without editing the existing trigger.
                await this.reloadSuiteSchedulingAsync(message.SuiteId, message.SuiteSchedulingId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "The change of SuiteScheduling {SuiteSchedulingId} couldn't be handled.", message.SuiteSchedulingId);
            }
        }

        private async Task handleSuiteSchedulingIsActiveChangedMessage(SuiteSchedulingChanged message)
        {
            logger.Debug("IsActive-flag of SuiteScheduling {SuiteSchedulingId} was changed.", message.SuiteSchedulingId);

            try
            {
                await this.reloadSuiteSchedulingAsync(message.SuiteId, message.SuiteSchedulingId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "The change of SuiteScheduling {SuiteSchedulingId} couldn't be handled.", message.SuiteSchedulingId);
            }
        }

        private async Task loadAllSuitesAsync()
        {
            // The child scope is disposed only after all suites are scheduled, since scheduleSuite
            // blocks on every scheduling.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var suiteService = innerLifetimeScope.Resolve<ISuiteService>();
                // Nothing is loaded when the environment is not configured or the process runs an
                // Entity Framework command, the same guard as scheduleSystemJobs.
                if (environmentInfo.IsConfigured && environmentInfo.IsEntityFrameworkCommand == false)
                {
                    var suites = await suiteService.GetAllSuitesAsync(true);
                    // An exception from one suite leaves ForEach at that suite, so later suites in
                    // the list are not scheduled in this pass; initialize logs the error.
                    suites.ForEach(scheduleSuite);
                }
            }
        }

        private void scheduleSuite(Suite suite)
        {
            try
            {
                // Only active schedulings get jobs; each call is waited on, so a suite's
                // schedulings are registered one after another and the first failure ends the
                // loop.
                suite.Schedulings.Where(s => s.IsActive).ToList()
               .ForEach(scheduling => this.scheduleSuiteSchedulingAsync(suite, scheduling).Wait());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Couldn't schedule Suite {SuiteId} because an exception occured!", suite.SuiteId);
                // The inner cause arrives through Wait as an AggregateException around the
                // ApplicationException thrown by the Suite overload, and it is kept here.
                throw new ApplicationException(string.Format("Couldn't schedule Suite {0} because an exception occured!", suite.SuiteId), ex);
            }
        }

        private async Task scheduleSuiteSchedulingAsync(int suiteId, int suiteSchedulingId)
        {
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var suiteService = innerLifetimeScope.Resolve<ISuiteService>();
                try
                {
                    // The suite is read fresh from the database, so the job uses the stored cron
                    // expression and time zone, not data carried by the message.
                    var suite = await suiteService.GetSuiteByIdAsync(suiteId, true, true);
                    var scheduling = suite.Schedulings.FirstOrDefault(s => s.SuiteSchedulingId.Equals(suiteSchedulingId));
                    // Example: if suite 7 has schedulings 3 and 5 and the message names 9, this
                    // throws, and the catch below logs it and rethrows it as an
                    // ApplicationException.
                    if (scheduling == null)
                        throw new NotExistsException(string.Format("A SuiteScheduling with the ID {0} doesn't exist in the suite {1}!", suiteSchedulingId, suiteId));

                    await this.scheduleSuiteSchedulingAsync(suite, scheduling);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Couldn't schedule suite scheduling {suiteSchedulingId} of suite {suiteId} because an exception occured.", suiteSchedulingId, suiteId);
                    throw new ApplicationException(string.Format("Couldn't schedule suite scheduling {0} of suite {1} becuase an exception occured.", suiteSchedulingId, suiteId), ex);
                }
            }
        }

        private Task scheduleSuiteSchedulingAsync(Suite suite, SuiteScheduling scheduling)
        {
            // The work runs on a task so callers can await it; an exception thrown inside surfaces
            // only when the returned task is awaited or waited on.
            return Task.Factory.StartNew(() =>
                                            {
                                                try
                                                {
                                                    // For suite 7 and scheduling 3 the key is "7.3" in
                                                    // group "SuiteSchedulings", which is how
                                                    // removeSuiteSchedulingAsync finds the job again.
                                                    JobKey jobKey = this.buildSuiteJobKey(suite, scheduling);

                                                    // Define job and assign it to the triggered suite
                                                    IJobDetail job = JobBuilder.Create<ExecuteSuiteJob>()
                                                        .WithIdentity(jobKey)
                                                        .UsingJobData("SuiteId", suite.SuiteId)
                                                        .UsingJobData("SuiteSchedulingId", scheduling.SuiteSchedulingId)
                                                        .Build();

                                                    // Define Time-Zone for the trigger
                                                    TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;
                                                    // An empty or whitespace id keeps the server's local
                                                    // time zone; any other id must be a time zone id the
                                                    // operating system knows.
                                                    if (!string.IsNullOrWhiteSpace(scheduling.TimeZoneWindowsId))
                                                    {
                                                        try
                                                        {
                                                            timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(scheduling.TimeZoneWindowsId);
                                                        }
                                                        catch (TimeZoneNotFoundException)
                                                        {
                                                            logger.Error("The TimeZoneWindowsId {TimeZoneWindowsId} of Suite {SuiteId} and Scheduling {SuiteSchedulingId} is invalid!", scheduling.TimeZoneWindowsId, suite.SuiteId, scheduling.SuiteSchedulingId);
                                                            // An unknown id is logged with its suite and
                                                            // scheduling and rethrown, then wrapped by the outer
                                                            // catch, so no job is scheduled.
                                                            throw;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            logger.Error(ex, "An exception occured while getting the TimeZoneWindowsId {TimeZoneWindowsId} of TestPlan {SuiteId} and Scheduling {SuiteSchedulingId}!", scheduling.TimeZoneWindowsId, suite.SuiteId, scheduling.SuiteSchedulingId);
                                                            throw;
                                                        }
                                                    }

                                                    // Throws on an invalid cron expression before the
                                                    // trigger is built, so a bad scheduling never
                                                    // reaches the scheduler.
                                                    CronExpression.ValidateExpression(scheduling.CronExpression);

                                                    // define the trigger
                                                    var trigger = TriggerBuilder.Create()
                                                        .WithCronSchedule(scheduling.CronExpression, cronBuilder => cronBuilder.InTimeZone(timeZoneInfo))
                                                        .Build();

                                                    // Schedule job with trigger
                                                    scheduler.ScheduleJob(job, trigger).Wait();
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Covers failures from time zone lookup, cron
                                                    // validation and ScheduleJob, which throws if a job
                                                    // with this key already exists.
                                                    logger.Error(ex, "Couldn't schedule SuiteScheduling {SuiteSchedulingId} of Suite {SuiteId} because an exception occured!", scheduling.SuiteSchedulingId, suite.SuiteId);
                                                    throw new ApplicationException(string.Format("Couldn't schedule SuiteScheduling {0} of Suite {1} because an exception occured!", scheduling.SuiteSchedulingId, suite.SuiteId), ex);
                                                }
                                            });
        }

        private string buildSuiteJobName(Suite suite, SuiteScheduling scheduling)
        {
            return this.buildSuiteJobName(suite.SuiteId, scheduling.SuiteSchedulingId);
        }

        private string buildSuiteJobName(int suiteId, int suiteSchedulingId)
        {
            // Suite id and scheduling id joined by a dot, for example 7 and 3 give "7.3"; the pair
            // is unique per scheduling, so each scheduling gets one job.
            return string.Format("{0}.{1}", suiteId, suiteSchedulingId);
        }

        private JobKey buildSuiteJobKey(Suite suite, SuiteScheduling scheduling)
        {
            return this.buildSuiteJobKey(suite.SuiteId, scheduling.SuiteSchedulingId);
        }

        private JobKey buildSuiteJobKey(int suiteId, int suiteSchedulingId)
        {
            // Both overloads end here, so the scheduling and removal paths always agree on name
            // and group.
            return JobKey.Create(this.buildSuiteJobName(suiteId, suiteSchedulingId), "SuiteSchedulings");
        }

        private async Task reloadSuiteSchedulingAsync(int suiteId, int suiteSchedulingId)
        {
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var suiteService = innerLifetimeScope.Resolve<ISuiteService>();
                try
                {
                    var suite = await suiteService.GetSuiteByIdAsync(suiteId, true, true);
                    var scheduling = suite.Schedulings.FirstOrDefault(s => s.SuiteSchedulingId.Equals(suiteSchedulingId));
                    if (scheduling == null)
                        throw new NotExistsException(string.Format("A SuiteScheduling with the ID {0} doesn't exist in the suite {1}!", suiteSchedulingId, suiteId));

                    // Same lookup and error handling as the scheduling path above, followed by
                    // removal and an optional reschedule.
                    await this.reloadSuiteSchedulingAsync(suite, scheduling);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Couldn't reload suite scheduling {suiteSchedulingId} of suite {suiteId} because an exception occured.", suiteSchedulingId, suiteId);
                    throw new ApplicationException(string.Format("Couldn't reload suite scheduling {0} of suite {1} becuase an exception occured.", suiteSchedulingId, suiteId), ex);
                }
            }
        }

        private async Task reloadSuiteSchedulingAsync(Suite suite, SuiteScheduling scheduling)
        {
            // Removal comes first because Quartz refuses to schedule a second job under an
            // existing key; without it the reschedule would fail.
            await this.removeSuiteSchedulingAsync(suite.SuiteId, scheduling.SuiteSchedulingId);

            // A scheduling that was switched off stays removed; one that is active is scheduled
            // again with its current settings.
            if (scheduling.IsActive)
            {
                await this.scheduleSuiteSchedulingAsync(suite, scheduling);
            }
        }

        private Task removeSuiteSchedulingAsync(int suiteId, int suiteSchedulingId)
        {
            return Task.Factory.StartNew(() =>
                                            {
                                                var jobKey = this.buildSuiteJobKey(suiteId, suiteSchedulingId);

                                                // When no job exists under the key the method does
                                                // nothing, so deleting or reloading an unscheduled
                                                // scheduling is harmless.
                                                if (scheduler.CheckExists(jobKey).Result)
                                                {
                                                    // Check if the job is currently executed
                                                    // and cancel the job if it is running
                                                    var executingJobs = scheduler.GetCurrentlyExecutingJobs().Result;
                                                    // FireInstanceId identifies one running firing, so
                                                    // every running instance of this job is asked to
                                                    // stop, not only the first.
                                                    foreach (var job in executingJobs.Where(j => j.JobDetail.Key.Equals(jobKey)))
                                                    {
                                                        scheduler.Interrupt(job.FireInstanceId).Wait();
                                                    }

                                                    // DeleteJob also removes the job's triggers, so the
                                                    // scheduling fires no more.
                                                    scheduler.DeleteJob(jobKey).Wait();
                                                }
                                            });
        }

        private void scheduleSystemJobs()
        {
            // System jobs are only added in a configured environment outside Entity Framework
            // commands.
            if (environmentInfo.IsConfigured && environmentInfo.IsEntityFrameworkCommand == false)
            {
                this.scheduleReloadLicensesJob();
                this.scheduleCleanupCommandStoreJob();
            }
        }

        private void scheduleReloadLicensesJob()
        {
            // Setup System.ReloadLicenses-Job
            JobKey jobKey = new JobKey("ReloadLicenses", "System");

            // Quartz fields are seconds, minutes, hours, day of month, month and day of week, so
            // this fires every day at 01:00:00 in the server's local time zone.
            var trigger = TriggerBuilder.Create()
                        .WithCronSchedule("0 0 1 ? * *")
                        .Build();
            IJobDetail job = JobBuilder.Create<ReloadLicensesJob>()
                        .WithIdentity(jobKey)
                        .Build();
            // Schedule ReloadLicensesJob
            scheduler.ScheduleJob(job, trigger).Wait();
        }

        private void scheduleCleanupCommandStoreJob()
        {
            // Setup System.CleanupCommandStore-Job
            JobKey jobKey = new JobKey("CleanupCommandStore", "System");

            // Fires at second 10 of every minute.
            var trigger = TriggerBuilder.Create()
                        .WithCronSchedule("10 * * * * ?")
                        .Build();
            IJobDetail job = JobBuilder.Create<CleanupCommandStoreJob>()
                        .WithIdentity(jobKey)
                        .Build();
            // Schedule CleanupCommandStoreJob
            scheduler.ScheduleJob(job, trigger).Wait();
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Skips Shutdown when the scheduler is already shut down; otherwise it blocks until
            // the scheduler has stopped.
            if (!scheduler.IsShutdown)
                scheduler.Shutdown().Wait();
        }

        #endregion IDisposable Support
    }
}
