/*
 * Checks issue tracking. With the IssueTracking feature, a failing test opens one issue per
 * defect, and later runs link to those issues rather than opening new ones. Issue services record
 * a history of changes and limit which issues a signed-in user can read. Without the feature, no
 * issue is made and issue calls are refused. FailingTestAsync and AllIssues are shared by the
 * tests, and SignIn sets the principal that later service calls in the same test see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using VELVERO.BrameLia.Common.Constants;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class IssueTests
    {
        /// <summary>
        /// Compared by id, the two files match only on id 1. Id 2 changes from 20 to 25, id 3 is
        /// only in Orders, and id 4 is only in Shipped.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";
        private const string Shipped = "id,amount\n1,10.5\n2,25\n4,30\n";

        /// <summary>
        /// A test comparing all rows by id whose probes differ in three rows (one changed, one missing, one extra).
        /// </summary>
        internal static async Task<Test> FailingTestAsync(StartHost host)
        {
            var orders = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var shipped = await Given.CsvDatasourceAsync(host, "shipped", Shipped, "id:INT32,amount:DECIMAL");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("orders shipped", "", null, Given.MethodId(host, "ExactEqual"), "");
            await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", orders.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            await testService.CreateDynamicProbeAsync(test.TestId, "shipped", "", shipped.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            return await testService.ActivateTestAsync(test.TestId);
        }

        internal static List<Issue> AllIssues(StartHost host)
        {
            using var scope = host.Scope();
            // Reads every issue with its linked test results in a fresh scope, untracked and
            // ordered by id, so index 0 is the oldest issue.
            return scope.Resolve<DomainContext>().Issues.Include(i => i.TestResults).AsNoTracking().OrderBy(i => i.IssueId).ToList();
        }

        /// <summary>
        /// Signs the user in for the calls that follow (the principal a request of the user carries).
        /// </summary>
        private static void SignIn(StartHost host, User user, string actionClaim)
        {
            // "sub" carries the user id. The user type and the single action claim decide which
            // issues the signed-in user may reach.
            var identity = new ClaimsIdentity(new[]
            {
                new Claim("sub", user.Id),
                new Claim(CustomClaimTypes.UserType, "user"),
                new Claim(CustomClaimTypes.Action, actionClaim)
            }, "test");
            // Replacing HttpContext makes the later calls in the test run as this user until
            // another SignIn replaces it.
            host.Resolve<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity) };
        }

        [Fact]
        public async Task AFailingTestCreatesIssuesPerDefectThatTheNextRunModifies()
        {
            using var host = StartHost.Licensed(Feature.IssueTracking);
            var test = await FailingTestAsync(host);
            // A newly created test uses QualityDefect processing.
            Assert.Equal(IssueProcessingMode.QualityDefect, test.IssueProcessing);

            var first = await Given.ExecutionAsync(host, test.TestId);
            var created = AllIssues(host);
            var second = await Given.ExecutionAsync(host, test.TestId);
            var modified = AllIssues(host);

            // Identifiers join the test id with each defect's key and code; for example, the row
            // with id 3 in test 5 gives test-5-3-<code>. Created issues start Open, with the
            // system user as creator.
            Assert.Equal(first.Defects.Select(d => $"test-{test.TestId}-{d.Key}-{d.Code}").OrderBy(i => i), created.Select(i => i.Identifier).OrderBy(i => i));
            Assert.All(created, i => Assert.Equal((IssueStatus.Open, VELVERO.BrameLia.Common.Constants.Common.SystemUserId), (i.Status, i.CreatedByUserId)));
            // The second run finds the same defects, so it adds no issue and links its result to
            // each existing one. Every issue then holds both result ids.
            Assert.Equal(created.Select(i => i.IssueId), modified.Select(i => i.IssueId));
            Assert.All(modified, i => Assert.Equal(new[] { first.TestResultId, second.TestResultId }, i.TestResults.Select(tr => tr.TestResultId).OrderBy(id => id)));
        }

        [Fact]
        public async Task IssuesAreManagedByTheSystemAndReadAndListedByTheirUsers()
        {
            using var host = StartHost.Licensed(Feature.IssueTracking);
            var test = await FailingTestAsync(host);
            await Given.ExecutionAsync(host, test.TestId);
            var issueService = host.Resolve<IIssueService>();
            var alice = await host.Resolve<ISecurityService>().CreateUserAsync("alice", "alice@example.org", "Alice", "Archer", "Secret#123", true, null);
            var bob = await host.Resolve<ISecurityService>().CreateUserAsync("bob", "bob@example.org", "Bob", "Baker", "Secret#123", true, null);
            var issueIds = AllIssues(host).Select(i => i.IssueId).ToList();
            // mine is the oldest issue, and issueIds[1] serves as an issue that alice is not tied
            // to in the access checks below.
            var mine = issueIds[0];

            // without a signed-in user the calls are the system's own
            await issueService.AssignIssueToUserAsync(mine, alice.Id);
            await issueService.SetIssueOwnerAsync(mine, bob.Id);
            await issueService.SetIssueStatusAsync(mine, IssueStatus.InProgress);
            await issueService.SetIssuePriorityAsync(mine, IssuePriority.High);
            await issueService.SetIssueTitleAsync(mine, "amounts differ");
            // the editor's empty placeholder is no description
            await issueService.UpdateIssueAsync(mine, "amounts differ", "<p><span></span></p>", alice.Id, bob.Id, IssueStatus.InProgress, IssuePriority.High);
            // This update changes title, description and status, adding two SET_FIELD items and
            // one SET_STATUS. The placeholder update above matched the current values and added
            // nothing. That is why eight items follow the five single-field calls.
            var updated = await issueService.UpdateIssueAsync(mine, "amounts of orders differ", "see the shipments", alice.Id, bob.Id, IssueStatus.Resolved, IssuePriority.High);
            // The filters on "orders", Resolved and "alice" leave only mine in Items.
            var listed = await issueService.GetIssuesOfListAsync("all", null, "orders", null, new List<IssueStatus> { IssueStatus.Resolved }, null, null, null, new List<string> { "alice" }, "desc(CreatedAt)");

            Assert.Equal(("amounts of orders differ", "see the shipments", IssueStatus.Resolved, IssuePriority.High), (updated.Title, updated.Description, updated.Status, updated.Priority));
            Assert.Equal((alice.Id, bob.Id), (updated.AssignedToUserId, updated.OwnedByUserId));
            // CREATE and ATTACH items are left out, so only the changes made above are compared,
            // in the order of their ids.
            Assert.Equal(new[] { "ASSIGN", "SET_OWNER", "SET_STATUS", "SET_PRIORITY", "SET_FIELD", "SET_FIELD", "SET_FIELD", "SET_STATUS" }, updated.HistoryItems.Where(h => !h.Action.StartsWith("ATTACH") && h.Action != "CREATE").OrderBy(h => h.IssueHistoryItemId).Select(h => h.Action));
            Assert.Equal(mine, Assert.Single(listed.Items).IssueId);
            Assert.Equal(issueIds.Count, listed.Total);

            // a user who may manage own issues reads and lists only those
            SignIn(host, alice, ActionClaims.Issues_Manage_Own);
            Assert.Equal(mine, (await issueService.GetIssueAsync(mine)).IssueId);
            // mine is assigned to alice and issueIds[1] is not, so reading the latter is denied.
            await Assert.ThrowsAsync<AccessDeniedException>(() => issueService.GetIssueAsync(issueIds[1]));
            Assert.Equal(new[] { mine }, (await issueService.GetIssuesOfListAsync("all", null, null, null, null, null, null, null, null, null)).Items.Select(i => i.IssueId));
            // Asking GetIssuesAsync for every id returns only mine instead of throwing for the
            // others.
            Assert.Equal(new[] { mine }, (await issueService.GetIssuesAsync(issueIds.ToArray())).Select(i => i.IssueId));

            // one who may manage all reads every issue, and lists "my" as his own
            SignIn(host, bob, ActionClaims.Issues_Manage_All);
            Assert.Equal(issueIds[1], (await issueService.GetIssueAsync(issueIds[1])).IssueId);
            // bob is the owner of mine, so his "my" list holds it alone.
            Assert.Equal(new[] { mine }, (await issueService.GetIssuesOfListAsync("my", null, null, null, null, null, null, null, null, null)).Items.Select(i => i.IssueId));
        }

        [Fact]
        public async Task WithoutTheIssueTrackingFeatureATestMakesNoIssuesAndIssueCallsAreRefused()
        {
            using (var host = StartHost.Licensed())
            {
                // Licensed without IssueTracking, the test still runs and fails on its three
                // differences, but no issue is created.
                var test = await FailingTestAsync(host);

                var result = await Given.ExecutionAsync(host, test.TestId);

                Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
                Assert.Empty(AllIssues(host));
            }

            using (var host = new StartHost())
            {
                // An unlicensed host refuses issue calls and names the missing feature in the
                // exception's Scope.
                var exception = await Assert.ThrowsAsync<NotLicensedException>(() => host.Resolve<IIssueService>().GetIssuesOfListAsync("all", null, null, null, null, null, null, null, null, null));
                Assert.Equal(nameof(Feature.IssueTracking), exception.Scope);
            }
        }

        [Theory]
        [InlineData(IssueProcessingMode.QualityDefect)]
        [InlineData(IssueProcessingMode.TestRule)]
        public async Task ASuccessfulResultWithDefectsStillReachesTheIssuesThatExist(IssueProcessingMode mode)
        {
            using var host = StartHost.Licensed(Feature.IssueTracking, Feature.CSharpConsole, Feature.TestCaseRuleAssignment);
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id,amount\n1,10\n2,20\n3,30\n4,40\n5,50\n", "id:INT32,amount:DECIMAL");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("small amounts", "", null, Given.MethodId(host, "TestRules"), "");
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", datasource.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            // The rule flags rows whose amount is not below 25 and tolerates up to 2 such rows,
            // counted as absolute rows.
            await testService.CreateTestRuleAsync(test.TestId, "small", "", true, 2, FaultToleranceType.AbsoluteRows, null, null, "= Data(\"amount\").Decimal < 25", null, probe.Item1.ProbeId);
            // The test is approved with the mode under test before it is activated.
            await testService.UpdateTestAsync(test.TestId, test.Name, test.Description, test.DocumentationUrl, test.MethodId, test.ControlScript, test.Tags, TestStatus.Approved, mode);
            await testService.ActivateTestAsync(test.TestId);

            // three rows breach the rule (more than tolerated), then two: the new row 2 before the known row 3
            var failed = await Given.ExecutionAsync(host, test.TestId);
            // This overwrites the datasource's own file. Amounts 10, 26, 30, 10, 10 leave rows 2
            // and 3 breaching, which is within the tolerance.
            host.WriteFile("orders.csv", "id,amount\n1,10\n2,26\n3,30\n4,10\n5,10\n");
            var succeeded = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal((TestResultStatusEnum.Failed, TestResultStatusEnum.Success), ((TestResultStatusEnum)failed.StatusId, (TestResultStatusEnum)succeeded.StatusId));
            var issues = AllIssues(host);
            // No issue appears for row 2, though it breaches in the successful run; only keys 3, 4
            // and 5 have issues.
            Assert.Equal(new[] { "3", "4", "5" }.Select(key => $"test-{test.TestId}-{key}-102"), issues.Select(i => i.Identifier));
            // The successful result is still linked to the issue of row 3, which breaches in both
            // runs.
            Assert.Equal(new[] { failed.TestResultId, succeeded.TestResultId }, issues[0].TestResults.Select(tr => tr.TestResultId).OrderBy(id => id));
        }
    }
}
