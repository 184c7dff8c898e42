/*
 * Covers suites and their cron schedulings being created, updated and deleted, suite names that
 * are checked after trimming, a control script that runs over a suite's tests, and schedulings
 * that Quartz actually fires. The script test shows that one suite run holds a result for every
 * test execution the script starts. The last test polls the database until the scheduler has
 * started a scheduled run, then checks which schedulings got a Quartz job.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Quartz;
using Quartz.Impl;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class SuiteTests
    {
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";

        [Fact]
        public async Task SuitesAndTheirSchedulingsAreCreatedUpdatedReadAndDeleted()
        {
            using var host = new StartHost();
            var suiteService = host.Resolve<ISuiteService>();
            var suite = await suiteService.CreateSuiteAsync("nightly", "every night", "ExecuteActiveTests();");
            await suiteService.UpdateSuiteAsync(suite.SuiteId, "nightly run", "every night at two", suite.ControlScript);
            // This Quartz cron has a seconds field, so "0 0 2 * * ?" fires daily at 02:00:00. The
            // time zone is given as an IANA id.
            var scheduling = await suiteService.CreateSuiteSchedulingAsync(suite.SuiteId, "two", "", "0 0 2 * * ?", "Europe/Berlin");
            await suiteService.UpdateSuiteSchedulingAsync(scheduling.SuiteSchedulingId, "three", "", "0 0 3 * * ?", "Europe/Berlin", false);

            var read = await suiteService.GetSuiteByNameAsync("nightly run", true);
            // The stored Windows id is the standard mapping of the IANA id "Europe/Berlin".
            Assert.Equal("W. Europe Standard Time", read.Schedulings.Single().TimeZoneWindowsId);
            // Passing false as the last argument of the update leaves the scheduling inactive.
            Assert.False(read.Schedulings.Single().IsActive);
            // A second scheduling with the same cron as an existing one on the suite is refused,
            // even though its name differs.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => suiteService.CreateSuiteSchedulingAsync(suite.SuiteId, "again", "", "0 0 3 * * ?", "Europe/Berlin"));

            await suiteService.DeleteSuiteSchedulingAsync(scheduling.SuiteSchedulingId);
            await suiteService.DeleteSuiteAsync(suite.SuiteId);
            Assert.Empty(await suiteService.GetAllSuitesAsync());
        }

        [Fact]
        public async Task ASuiteNameWithSurroundingSpacesIsTakenIfTheTrimmedNameIs()
        {
            using var host = new StartHost();
            var suiteService = host.Resolve<ISuiteService>();
            await suiteService.CreateSuiteAsync("nightly", "", "");
            var weekly = await suiteService.CreateSuiteAsync("weekly", "", "");

            // Names are compared after trimming, so "nightly " and " nightly" clash with
            // "nightly", both on create and on update.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => suiteService.CreateSuiteAsync("nightly ", "", ""));
            await Assert.ThrowsAsync<AlreadyExistsException>(() => suiteService.UpdateSuiteAsync(weekly.SuiteId, " nightly", "", ""));
        }

        [Fact]
        public async Task ASuiteRunsItsControlScriptOverItsTests()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var passing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var failing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 4");
            // The script runs every active test, stores the failed count as parameter "failed",
            // and then runs the passing test again by id. That gives three executions, two of them
            // of the passing test.
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "",
                "var summary = ExecuteActiveTests(); SetParameter(\"failed\", summary.FailedCount); ExecuteTestsByIds(new List<int> { " + passing.TestId + " });");
            foreach (var test in new[] { passing, failing })
                await host.Resolve<ITestService>().AddTestToSuiteAsync(test.TestId, suite.SuiteId);

            var command = new ExecuteSuiteCommand { SuiteId = suite.SuiteId, RunType = RunTypeEnum.Manual };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            Assert.Null(command.Exception);
            using var scope = host.Scope();
            var run = scope.Resolve<DomainContext>().Runs.Single(r => r.RunScopeId == (int)RunScopeEnum.Suite);
            var results = await host.Resolve<ITestService>().GetTestResultsOfRunAsync(run.RunId);
            Assert.Equal(new[] { passing.TestId, passing.TestId, failing.TestId }, results.Select(r => r.TestId).OrderBy(id => id));
            // Both executions of the passing test succeed; only the failing test's one result does
            // not.
            Assert.Equal(2, results.Count(r => r.StatusId == (int)TestResultStatusEnum.Success));
            // The run is marked finished by the time dispatch-and-wait returns.
            Assert.NotNull(run.FinishedAt);
        }

        [Fact]
        public async Task ASchedulingFiresItsSuiteWhileABadCronIsRefused()
        {
            using var host = StartHost.Licensed();
            var suiteService = host.Resolve<ISuiteService>();
            var suite = await suiteService.CreateSuiteAsync("every second", "", "ExecuteActiveTests();");
            // A seconds field of 75 is outside 0 to 59, so the cron is refused with
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => suiteService.CreateSuiteSchedulingAsync(suite.SuiteId, "bad", "", "75 * * * * ?", "Etc/UTC"));
            // a cron that never fires again is valid but cannot be scheduled; off xunit's synchronization context, as in the program, that must not stop it
            var past = await Task.Run(() => suiteService.CreateSuiteSchedulingAsync(suite.SuiteId, "past", "", "0 0 0 1 1 ? 2000", "Etc/UTC"));
            await Task.Run(() => suiteService.UpdateSuiteSchedulingAsync(past.SuiteSchedulingId, "past", "", "0 0 0 2 1 ? 2000", "Etc/UTC", true));
            // "* * * * * ?" fires every second, so a scheduled run should appear well within the
            // polling window below.
            var good = await suiteService.CreateSuiteSchedulingAsync(suite.SuiteId, "good", "", "* * * * * ?", "Etc/UTC");
            // The failed update leaves the stored cron as it was, as the last assertion checks.
            await Assert.ThrowsAsync<ArgumentException>(() => suiteService.UpdateSuiteSchedulingAsync(good.SuiteSchedulingId, "good", "", "not a cron", "Etc/UTC", true));

            var scheduler = await new StdSchedulerFactory().GetScheduler();
            using var scope = host.Scope();
            var domainContext = scope.Resolve<DomainContext>();
            // The loop polls up to 100 times at 100 ms intervals, about ten seconds, and
            // re-queries the database on each pass.
            for (var i = 0; i < 100 && !domainContext.Runs.Any(r => r.RunTypeId == (int)RunTypeEnum.Scheduled); i++)
                await Task.Delay(100);

            Assert.True(domainContext.Runs.Any(r => r.RunTypeId == (int)RunTypeEnum.Scheduled && r.RunScopeIdentifier == suite.SuiteId));
            // Each active scheduling is a job keyed "suiteId.schedulingId" in the
            // "SuiteSchedulings" group. The scheduling whose cron never fires again gets no job.
            Assert.True(await scheduler.CheckExists(new JobKey($"{suite.SuiteId}.{good.SuiteSchedulingId}", "SuiteSchedulings")));
            Assert.False(await scheduler.CheckExists(new JobKey($"{suite.SuiteId}.{past.SuiteSchedulingId}", "SuiteSchedulings")));
            Assert.Equal("* * * * * ?", domainContext.SuiteSchedulings.Single(s => s.SuiteSchedulingId == good.SuiteSchedulingId).CronExpression);
        }
    }
}
