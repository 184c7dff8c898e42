/*
 * Checks what building the host alone sets up: a database seeded with the lookup rows whose ids
 * the engine's enums name, and a started Quartz scheduler with its system jobs. Each assertion
 * ties an enum value to the name of its stored row, so renumbering either side breaks the test.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using VELVERO.BrameLia.Server.Domain;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartCreatesTheDatabaseWithTheLookupRowsTheEngineReads()
        {
            using var host = new StartHost();
            // The DomainContext comes from a child lifetime scope that is disposed together with
            // the host at the end of the test.
            using var scope = host.Scope();
            var domainContext = scope.Resolve<DomainContext>();

            Assert.Equal("Success", domainContext.TestResultStatus.Single(s => s.TestResultStatusId == (int)TestResultStatusEnum.Success).Name);
            Assert.Equal("Exception", domainContext.ProbeValueStatus.Single(s => s.ProbeValueStatusId == (int)ProbeValueStatusEnum.Exception).Name);
            Assert.Equal("Scheduled", domainContext.RunTypes.Single(r => r.RunTypeId == (int)RunTypeEnum.Scheduled).Name);
            Assert.Equal("Suite", domainContext.RunScopes.Single(r => r.RunScopeId == (int)RunScopeEnum.Suite).Name);
            Assert.Equal("Csv", domainContext.Dialects.Single(d => d.DialectId == (int)DialectType.Csv).Name);
            // The start seeds exactly six method rows.
            Assert.Equal(6, domainContext.Methods.Count());
            Assert.Equal("default", domainContext.Instances.Single(i => i.InstanceId == 1).DisplayName);
            Assert.Single(domainContext.SnippetCategories.Where(c => c.SnippetCategoryId == 1));
            Assert.Equal(new[] { "Admin", "User" }, domainContext.Roles.Select(r => r.Name).OrderBy(n => n).ToArray());
        }

        [Fact]
        public async Task TheStartRunsTheSchedulerWithItsSystemJobs()
        {
            using var host = new StartHost();

            // The default factory returns the scheduler already registered in Quartz's
            // process-wide repository under its configured name, so this finds the one the host
            // started. Tests run serially, which keeps one host's scheduler from another's.
            var scheduler = await new StdSchedulerFactory().GetScheduler();
            Assert.True(scheduler.IsStarted);
            var systemJobs = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("System"));
            // The system jobs sit in the "System" group, and the names are sorted so the test does
            // not depend on their order.
            Assert.Equal(new[] { "CleanupCommandStore", "ReloadLicenses" }, systemJobs.Select(j => j.Name).OrderBy(n => n).ToArray());
        }
    }
}
