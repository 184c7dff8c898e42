/*
 * Checks the notifications engine on a licensed host. Test executions and suite runs publish
 * finished notifications, which can be dismissed one at a time or all together, while a
 * notification of work still running can't be dismissed. The datasource has three rows, so a count
 * query compared with 3 passes and one compared with 4 fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Notifications;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Notifications;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Three data rows, so SELECT COUNT(*) returns 3.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";

        [Fact]
        public async Task TestExecutionsPublishNotificationsThatAreDismissedOneByOneAndAllAtOnce()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var passing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var failing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 4");
            var notificationsEngine = host.Resolve<INotificationsEngine>();

            await Given.ExecutionAsync(host, passing.TestId);
            await Given.ExecutionAsync(host, failing.TestId);
            await Given.ExecutionAsync(host, passing.TestId);
            // After the runs passing, failing, passing, the assertions expect exactly three
            // finished notifications, in that order, and they index active by it.
            var active = await notificationsEngine.GetActiveNotificationsAsync();
            // Dismissing the middle one records the dismissing user on it and leaves the first and
            // third active.
            var dismissed = await notificationsEngine.DismissNotificationAsync(active[1].NotificationId, "alice");
            var remaining = await notificationsEngine.GetActiveNotificationsAsync();
            // remaining was read before this call, yet the assertion below expects the
            // bulk-dismissing user on its first item. That first item therefore has to reflect the
            // later dismissal.
            await notificationsEngine.DismissAllNotificationsAsync("bob");

            // each execution ends with its finished notification, which replaced the ones of its run before
            var finished = active.Cast<TestExecutionFinishedNotification>().ToList();
            Assert.Equal(new[] { (passing.TestId, "SUCCESS"), (failing.TestId, "FAILED"), (passing.TestId, "SUCCESS") }, finished.Select(n => (n.TestId, n.TestResult)));
            Assert.Equal((NotificationStatus.Dismissed, "alice"), (dismissed.Status, dismissed.DismissedByUserId));
            Assert.Equal(new[] { active[0].NotificationId, active[2].NotificationId }, remaining.Select(n => n.NotificationId));
            Assert.Empty(await notificationsEngine.GetActiveNotificationsAsync());
            Assert.Equal("bob", remaining[0].DismissedByUserId);
        }

        [Fact]
        public async Task ASuiteRunPublishesItsFinishedNotificationWithTheCountsOfItsResults()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var passing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var failing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 4");
            // The control script runs the active tests and then the passing test again by id. The
            // counts asserted below expect three results from this: two successes and one failure.
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "", "ExecuteActiveTests(); ExecuteTestsByIds(new List<int> { " + passing.TestId + " });");
            foreach (var test in new[] { passing, failing })
                await host.Resolve<ITestService>().AddTestToSuiteAsync(test.TestId, suite.SuiteId);

            var command = new ExecuteSuiteCommand { SuiteId = suite.SuiteId, RunType = RunTypeEnum.Manual };
            // The test relies on the dispatcher finishing the suite run before it returns, so the
            // finished notification can be read straight away.
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            var finished = (await host.Resolve<INotificationsEngine>().GetActiveNotificationsAsync()).OfType<SuiteExecutionFinishedNotification>().Single();
            Assert.Equal((suite.SuiteId, RunTypeEnum.Manual), (finished.SuiteId, finished.RunType));
            Assert.Equal((3, 2, 1, 0, 0), (finished.TotalCount, finished.SucceededCount, finished.FailedCount, finished.ExceptionsCount, finished.ExecutingCount));
        }

        [Fact]
        public async Task ANotificationOfWorkInProgressCannotBeDismissed()
        {
            using var host = StartHost.Licensed();
            var notificationsEngine = host.Resolve<INotificationsEngine>();
            // The running notification is published directly, for an arbitrary test id and a new
            // scope, rather than through an execution.
            var running = await notificationsEngine.PublishNotificationAsync(new TestExecutionIsRunningNotification { TestId = 1, ScopeId = Guid.NewGuid() });

            await notificationsEngine.DismissAllNotificationsAsync("alice");
            // Neither the bulk dismissal nor the single one changes it, and neither throws. Only
            // an id that doesn't exist makes DismissNotificationAsync throw NotExistsException.
            var stillRunning = await notificationsEngine.DismissNotificationAsync(running.NotificationId, "alice");

            Assert.Equal(NotificationStatus.Active, stillRunning.Status);
            Assert.Equal(running.NotificationId, (await notificationsEngine.GetActiveNotificationsAsync()).Single().NotificationId);
            await Assert.ThrowsAsync<NotExistsException>(() => notificationsEngine.DismissNotificationAsync(Guid.NewGuid(), "alice"));
        }
    }
}
