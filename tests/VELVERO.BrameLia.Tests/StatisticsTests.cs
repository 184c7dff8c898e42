/*
 * Runs real tests and a suite against a CSV datasource and then checks how the statistics engine
 * counts those runs, ranks them, pages them and keeps to the scope it is asked for. Given helpers
 * create the datasource and the tests. Single test executions and suite commands, dispatched and
 * awaited, write runs and results into the host's database, which the statistics engine reads.
 * With three data rows, a "SELECT 3" expectation passes and "SELECT 4" fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class StatisticsTests
    {
        /// <summary>
        /// Three data rows, so COUNT(*) over the file is 3.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";

        /// <summary>
        /// The helper waits until the run has finished and then requires the command to carry no
        /// exception, so a failure inside the suite shows up here and not later as missing rows.
        /// </summary>
        private static async Task ExecuteSuiteAsync(StartHost host, int suiteId)
        {
            var command = new ExecuteSuiteCommand { SuiteId = suiteId, RunType = RunTypeEnum.Manual };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            Assert.Null(command.Exception);
        }

        [Fact]
        public async Task StatisticsCountTheRunsTheirResultsAndTheInventory()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            // The inventory check below counts four probes for these two tests, so Given.TestAsync
            // gives each test two probes.
            var passing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var failing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 4");
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "", "ExecuteActiveTests();");
            foreach (var test in new[] { passing, failing })
                await host.Resolve<ITestService>().AddTestToSuiteAsync(test.TestId, suite.SuiteId);
            var statistics = host.Resolve<IStatisticsEngine>();

            var first = await Given.ExecutionAsync(host, passing.TestId);
            var second = await Given.ExecutionAsync(host, passing.TestId);
            await Given.ExecutionAsync(host, failing.TestId);
            // Three single-test executions and this one suite run make the four runs counted
            // below.
            await ExecuteSuiteAsync(host, suite.SuiteId);

            Assert.Equal(4, await statistics.CountRunsAsync());
            // With 3 there is one entry per day for the last three UTC days, oldest first, so
            // today is at index 2.
            var inventory = await statistics.GetInventoryStatisticsAsync(3);
            Assert.Equal(new[] { DateTime.UtcNow.Date.AddDays(-2), DateTime.UtcNow.Date.AddDays(-1), DateTime.UtcNow.Date }, inventory.Select(i => i.Date));
            // Today there are 2 tests, both active, with 2 probes each, giving 4 probes, all
            // active.
            Assert.Equal((2, 2, 4, 4), (inventory[2].TestsCount, inventory[2].ActiveTestsCount, inventory[2].ProbesCount, inventory[2].ActiveProbesCount));
            // Yesterday's entry shows no tests, so tests count only from the day they were
            // created.
            Assert.Equal(0, inventory[1].TestsCount);

            // The passing test has three results: two single runs and one from the suite. Asking
            // for 2 drops the oldest, first. The list runs newest first, so second is at index 1,
            // behind the suite's result.
            var perTest = await statistics.GetTestResultsPerTestStatisticsAsync(new List<int> { passing.TestId }, 2);
            Assert.Equal(2, perTest.Count);
            Assert.DoesNotContain(first.TestResultId, perTest.Select(r => r.TestResultId));
            Assert.Equal(second.TestResultId, perTest[1].TestResultId);
            Assert.All(perTest, r => Assert.Equal("Success", r.TestStatus));

            // Test scope counts only the two single runs of this test and not its result inside
            // the suite run. Each item is one run with one execution that succeeded.
            var ofPassing = await statistics.GetTestResultStatisticsAsync(RunScopeEnum.Test, passing.TestId);
            Assert.Equal(2, ofPassing.Total);
            Assert.All(ofPassing.Items, i => Assert.Equal((1, 1, "Success"), (i.TotalCount, i.SucceededCount, i.Status)));
            var ofSuite = Assert.Single((await statistics.GetTestResultStatisticsAsync(RunScopeEnum.Suite, suite.SuiteId)).Items);
            // The suite run executed 2 tests with 1 success and 1 failure, and a single failure
            // makes the run's status "Failed".
            Assert.Equal((2, 1, 1, "Failed"), (ofSuite.TotalCount, ofSuite.SucceededCount, ofSuite.FailedCount, ofSuite.Status));

            var lastRun = Assert.Single(await statistics.GetLastSuiteRunsStatisticsAsync(new List<int> { suite.SuiteId }));
            // Rank 1 is the newest run of the suite, and its success rate is 1 of 2 executed,
            // which is 50.
            Assert.Equal((ofSuite.RunId, 1L, 2, 1, 1, 50d), (lastRun.RunId.Value, lastRun.Rank, lastRun.Executed, lastRun.Success, lastRun.Failed, lastRun.Successrate));
        }

        [Fact]
        public async Task StatisticsKeepToTheSuiteAndTheRunsTheyAreAskedFor()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var inSuite = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var other = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var suiteService = host.Resolve<ISuiteService>();
            var suite = await suiteService.CreateSuiteAsync("nightly", "", "ExecuteActiveTests();");
            var idle = await suiteService.CreateSuiteAsync("idle", "", "ExecuteActiveTests();");
            await host.Resolve<ITestService>().AddTestToSuiteAsync(inSuite.TestId, suite.SuiteId);
            // Deactivating and then reactivating leaves the test active, so it is counted as
            // active below.
            await host.Resolve<ITestService>().DeactivateTestAsync(inSuite.TestId);
            await host.Resolve<ITestService>().ActivateTestAsync(inSuite.TestId);
            // The deleted test's probes drop out of the inventory too: 1 test with 2 probes
            // remains.
            await host.Resolve<ITestService>().DeleteTestAsync(other.TestId);
            var statistics = host.Resolve<IStatisticsEngine>();
            await ExecuteSuiteAsync(host, suite.SuiteId);
            await ExecuteSuiteAsync(host, suite.SuiteId);
            await ExecuteSuiteAsync(host, suite.SuiteId);

            var ofSuite = (await statistics.GetInventoryStatisticsOfSuiteAsync(suite.SuiteId, 1)).Single();
            var all = (await statistics.GetInventoryStatisticsAsync(1)).Single();
            // Null suite ids cover every suite. With 1 the result holds the second newest run,
            // rank 2; with 0 it holds the newest, and a suite with no runs still appears with a
            // null RunId.
            var runs = await statistics.GetLastSuiteRunsStatisticsAsync(null, true, 1, 1);
            var firstPage = await statistics.GetLastSuiteRunsStatisticsAsync(null, true, 0, 1);
            // Across all suites Total counts the three suite runs, while the page of one item
            // taken at 1 holds the second newest run.
            var page = await statistics.GetTestResultStatisticsAsync(RunScopeEnum.Suite, null, 1, 1);

            Assert.Equal((1, 1, 2), (ofSuite.TestsCount, ofSuite.ActiveTestsCount, ofSuite.ProbesCount));
            Assert.Equal((1, 2), (all.TestsCount, all.ProbesCount));
            // the second newest run of the suite that ran; the idle suite has no second run
            var second = Assert.Single(runs);
            Assert.Equal((suite.SuiteId, 2L), (second.SuiteId, second.Rank));
            Assert.Equal(new[] { (suite.SuiteId, true), (idle.SuiteId, false) }, firstPage.Select(r => (r.SuiteId, r.RunId != null)));
            Assert.Equal((3L, second.RunId.Value), (page.Total, Assert.Single(page.Items).RunId));
        }
    }
}
