/*
 * Quartz job that starts a scheduled suite run by dispatching an ExecuteSuiteCommand. Execute
 * opens a child Autofac lifetime scope named after the job key. It stores the context and a
 * cancellation source linked to the Quartz token in fields, then blocks on executeAsync.
 * executeAsync resolves services from that scope, reads SuiteId and SuiteSchedulingId from the
 * merged job data map, loads the suite and dispatches the command. Any failure is wrapped in a
 * JobExecutionException without immediate refire.
 */
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Services;
using Quartz;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Jobs
{
    [DisallowConcurrentExecution]
    public class ExecuteSuiteJob : IJob
    {
        /// <summary>
        /// Root scope supplied by the container; it stays null when the parameterless constructor
        /// is used.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        private IJobExecutionContext context;

        private CancellationTokenSource cancellationTokenSource;

        public ExecuteSuiteJob()
        {
        }
        public ExecuteSuiteJob(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Disposing the child scope at the end of the block also disposes the components
                // resolved from it in executeAsync.
                using (ILifetimeScope localLifetimeScope = lifetimeScope.BeginLifetimeScope($"Job Key: {context.JobDetail.Key}"))
                {
                    this.context = context;
                    cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
                    executeAsync(localLifetimeScope).Wait();
                }
            }
            catch (Exception ex)
            {
                throw new JobExecutionException(ex, false);
            }
        }

        private async Task executeAsync(ILifetimeScope innerLifetimeScope)
        {
            ISuiteService suiteService = innerLifetimeScope.Resolve<ISuiteService>();
            ITestEngine testEngine = innerLifetimeScope.Resolve<ITestEngine>();
            ICommandDispatcher commandDispatcher = innerLifetimeScope.Resolve<ICommandDispatcher>();

            // get SuiteId from the DataMap
            if (!context.MergedJobDataMap.ContainsKey("SuiteId"))
            {
                throw new Exception($"The SuiteId is missing in the jobs DataMap!");
            }
            // MergedJobDataMap combines job detail and trigger data, so either one may supply the
            // id.
            int suiteId = context.MergedJobDataMap.GetInt("SuiteId");

            // get Suite
            Suite suite = await suiteService.GetSuiteByIdAsync(suiteId, true, true);

            // get SuiteSchedulingId
            if (!context.MergedJobDataMap.ContainsKey("SuiteSchedulingId"))
            {
                throw new Exception($"The SuiteSchedulingId is missing in the jobs DataMap!");
            }
            int suiteSchedulingId = context.MergedJobDataMap.GetInt("SuiteSchedulingId");

            SuiteScheduling suiteScheduling = suite.Schedulings.FirstOrDefault(s => s.SuiteSchedulingId.Equals(suiteSchedulingId));

            // dispatch ExecuteSuiteCommand
            ExecuteSuiteCommand command = new ExecuteSuiteCommand()
            {
                SuiteId = suite.SuiteId,
                RunType = RunTypeEnum.Scheduled
            };
            // Checked just before dispatching, so a cancellation that arrives while the suite is
            // being loaded keeps the command from being dispatched.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            await commandDispatcher.DispatchCommandAsync(command, false);
        }

        public void Interrupt()
        {
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
    }
}
