/*
 * Tests for the TestRules method. Each test starts a licensed host, builds a rule test over a
 * small CSV or ODBC table through ITestService, runs it with Given.ExecutionAsync and checks the
 * overall status, the rule results, the defects and the defect statistics. RulesTestAsync builds
 * most of them: it creates the datasource, then the test, the probe and the rules, and activates
 * the test last. The four orders and the SmallAmounts rule give two passing rows and two breaching
 * rows, and most expected counts come from that split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Methods;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class TestRulesTests
    {
        /// <summary>
        /// Amounts 10, 20, 30 and 40 under keys 1 to 4; against SmallAmounts, rows 1 and 2 pass and
        /// rows 3 and 4 breach.
        /// </summary>
        private const string Orders = "id,amount\n1,10\n2,20\n3,30\n4,40\n";

        /// <summary>
        /// The leading "= " marks an expression rule; the null test strips these two characters
        /// with Substring(2) to reuse the bare condition.
        /// </summary>
        private const string SmallAmounts = "= Data(\"amount\").Decimal < 25";

        /// <summary>
        /// Method parameter id under which TheDataProtectionLevelDecidesWhatTheDefectsKeep stores
        /// the level string.
        /// </summary>
        private static readonly Guid DataProtection = new Guid("5838ECE3-A1E7-472B-8161-B4B272F7EE29");

        /// <summary>
        /// A TestRules test with one table probe (key column id) over the orders and one rule per script; a rule is bound
        /// to the probe unless it is unbound.
        /// </summary>
        private static async Task<Test> RulesTestAsync(StartHost host, decimal faultTolerance, FaultToleranceType faultToleranceType, string preExecuteScript, bool bound, params string[] scripts)
        {
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var testService = host.Resolve<ITestService>();
            // The Guid suffix gives every created test a distinct name.
            var test = await testService.CreateTestAsync("rules " + Guid.NewGuid().ToString("n"), "", null, Given.MethodId(host, "TestRules"), "");
            // Keying the probe on id is what makes each defect's Key the id of its breaching row,
            // such as "3" and "4".
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", datasource.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            var number = 0;
            foreach (var script in scripts)
            {
                // The pre-increment names the rules "rule 1", "rule 2" and so on in creation
                // order; an unbound rule gets a null probe id.
                await testService.CreateTestRuleAsync(test.TestId, "rule " + ++number, "", true, faultTolerance, faultToleranceType, null, preExecuteScript, script, null, bound ? probe.Item1.ProbeId : (int?)null);
            }

            return await testService.ActivateTestAsync(test.TestId);
        }

        /// <summary>
        /// Both features are needed: the last test shows TestRules is not listed without
        /// TestCaseRuleAssignment and does not run without CSharpConsole.
        /// </summary>
        private static StartHost Host() => StartHost.Licensed(Feature.CSharpConsole, Feature.TestCaseRuleAssignment);

        [Fact]
        public async Task ABoundRuleBreachedBeyondItsToleranceFailsTheTestAndSavesItsDefects()
        {
            using var host = Host();
            // A tolerance of one row against two breaches, so the rule must fail.
            var test = await RulesTestAsync(host, 1, FaultToleranceType.AbsoluteRows, null, true, SmallAmounts);

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
            Assert.Equal(103, result.MessageId);
            var ruleResult = Assert.Single(result.RuleResults);
            Assert.Equal(TestRuleResultStatus.Failed, ruleResult.Status);
            // Four rows processed: amounts 30 and 40 fail and 10 and 20 succeed.
            Assert.Equal((4L, 2L, 2L), (ruleResult.Processed, ruleResult.Failures, ruleResult.Succeeded));
            Assert.Equal(new[] { "3", "4" }, result.Defects.Select(d => d.Key).OrderBy(k => k).ToArray());
            Assert.All(result.Defects, d => Assert.Equal((102, ruleResult.TestRuleResultId), (d.Code, d.TestRuleResultId)));
            var stats = Assert.Single(result.DefectStats);
            Assert.Equal((102, 2, 2), (stats.Code, stats.Total, stats.Stored));
        }

        [Theory]
        [InlineData(FaultToleranceType.AbsoluteRows, 2, TestResultStatusEnum.Success)]
        [InlineData(FaultToleranceType.RelativePercentage, 2, TestResultStatusEnum.Failed)]
        [InlineData(FaultToleranceType.RelativePercentage, 50, TestResultStatusEnum.Success)]
        public async Task TheToleranceTypeDecidesWhetherTheBreachesFailTheRule(FaultToleranceType type, int tolerance, TestResultStatusEnum expected)
        {
            // two of the four rows breach the rule: 2 rows, 50 percent
            using var host = Host();
            // With 2 breaches, AbsoluteRows 2 passes, RelativePercentage 2 fails because 50
            // percent exceeds it, and RelativePercentage 50 passes; a count equal to the tolerance
            // does not fail the rule.
            var test = await RulesTestAsync(host, tolerance, type, null, true, SmallAmounts);

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(expected, (TestResultStatusEnum)result.StatusId);
            // Comparing the numeric values checks that the rule status and the test status use the
            // same number for Success and for Failed.
            Assert.Equal((int)expected, (int)Assert.Single(result.RuleResults).Status);
            // Both defects are saved even when the tolerance lets the rule succeed.
            Assert.Equal(2, result.Defects.Count);
        }

        [Fact]
        public async Task APreExecuteScriptHandsItsVariablesToTheRule()
        {
            using var host = Host();
            // Row 1 passes on 10 < 15, and rows 2 and 3 pass through the key list, so only row 4
            // (amount 40) breaches; with tolerance 0 that single breach fails the test.
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, "var limit = 15m; var keys = new System.Collections.Generic.List<int> { 2, 3 };", true,
                "= Data(\"amount\").Decimal < limit || keys.Contains(Data(\"id\").Integer)");

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
            Assert.Equal("4", Assert.Single(result.Defects).Key);
        }

        [Theory]
        [InlineData("KEY", 2, false)]
        [InlineData("KEYVALUES", 2, true)]
        [InlineData("NOPERSISTENCE", 0, false)]
        public async Task TheDataProtectionLevelDecidesWhatTheDefectsKeep(string level, int stored, bool withValues)
        {
            using var host = Host();
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, null, true, SmallAmounts);
            // Parameters are set after activation and before execution.
            await host.Resolve<ITestService>().SetParametersOfTestAsync(test.TestId, new List<TestParameter> { new TestParameter { MethodParameterId = DataProtection, ValueString = level } });

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
            // Total always counts both breaches, while Stored drops to 0 under NOPERSISTENCE.
            Assert.Equal((2, stored), (result.DefectStats.Single().Total, result.DefectStats.Single().Stored));
            Assert.Equal(stored, result.Defects.Count);
            // Only KEYVALUES keeps the row's amount column in DetailsJson; KEY keeps the defect
            // without it.
            Assert.All(result.Defects, d => Assert.Equal(withValues, d.DetailsJson != null && d.DetailsJson.Contains("\"amount\"")));
        }

        [Fact]
        public async Task ARuleThatDoesNotCompileGivesAnErrorRuleResultBesideTheOthers()
        {
            using var host = Host();
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, null, true, "= Data(\"amount\").NoSuchMember", SmallAmounts);

            var result = await Given.ExecutionAsync(host, test.TestId);

            // Ordering by TestRuleId puts the broken script, which was created first, ahead of
            // SmallAmounts.
            var ruleResults = result.RuleResults.OrderBy(rr => rr.TestRuleId).ToList();
            Assert.Equal(new[] { TestRuleResultStatus.Error, TestRuleResultStatus.Failed }, ruleResults.Select(rr => rr.Status).ToArray());
            // The rule that does not compile reads no rows.
            Assert.Equal(0, ruleResults[0].Processed);
            // A real breach beside the broken rule leaves the test Failed rather than Error.
            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
        }

        [Fact]
        public async Task ARuleThatDoesNotCompileBesidePassingRulesGivesAnErrorResult()
        {
            using var host = Host();
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, null, true, "= Data(\"amount\").NoSuchMember", "= Data(\"amount\").Decimal > 0");

            var result = await Given.ExecutionAsync(host, test.TestId);

            // Compared with the previous test, the only change is that the second rule passes, and
            // the test then ends in Error with both rule results kept.
            Assert.Equal(TestResultStatusEnum.Error, (TestResultStatusEnum)result.StatusId);
            Assert.Equal(101, result.MessageId);
            Assert.Equal(2, result.RuleResults.Count);
        }

        [Fact]
        public async Task AStringParameterFillsAQueryPlaceholderWithAnUntypedDefault()
        {
            using var host = Host();
            // The default 1 in {{id:1}} would select amount 10; the pre-execute script sets id to
            // "2", so the query returns 20 and the rule holds.
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, "SetParameter(\"id\", \"2\");", true,
                "= Convert.ToInt64(QueryValue(\"orders\", \"SELECT amount FROM [FILE] WHERE id = {{id:1}}\")) == 20");

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Success, (TestResultStatusEnum)result.StatusId);
        }

        [Fact]
        public async Task ARuleSeesADatabaseNullCellAsNull()
        {
            using var host = Host();
            // Row 2 stores a NULL amount, which a CSV source would not produce.
            var datasource = await Given.OdbcDatasourceAsync(host, "shop", "CREATE TABLE orders (id INTEGER, amount REAL); INSERT INTO orders VALUES (1, 10), (2, NULL), (3, 30);");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("null rule", "", null, Given.MethodId(host, "TestRules"), "");
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", datasource.DatasourceId, "SELECT id, amount FROM orders", ProbeExtraction.AllRows, null, null, "id", null);
            // Row 2 passes through IsNull before the comparison is reached, row 1 passes on 10 <
            // 25, and row 3 with amount 30 is the only defect.
            await testService.CreateTestRuleAsync(test.TestId, "rule", "", true, 0, FaultToleranceType.AbsoluteRows, null, null, "= Data(\"amount\").IsNull || " + SmallAmounts.Substring(2), null, probe.Item1.ProbeId);
            await testService.ActivateTestAsync(test.TestId);

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
            Assert.Equal("3", Assert.Single(result.Defects).Key);
        }

        [Theory]
        [InlineData(new[] { SmallAmounts, "throw new System.InvalidOperationException(\"boom\");" }, true, "boom")]
        [InlineData(new[] { "= 42" }, true, "must return a boolean")]
        [InlineData(new[] { SmallAmounts }, false, "Unbound TestRules are not implemented")]
        public async Task ARuleThatThrowsReturnsNoBooleanOrIsUnboundStopsTheTestWithAnError(string[] scripts, bool bound, string exception)
        {
            using var host = Host();
            var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, null, bound, scripts);

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Error, (TestResultStatusEnum)result.StatusId);
            Assert.Equal(100, result.MessageId);
            // The exception text carries the thrown message or the engine's reason.
            Assert.Contains(exception, result.Exception);
        }

        [Fact]
        public async Task TheRulesMethodIsListedWithTestCaseRuleAssignmentAndRunsOnlyWithCSharpConsole()
        {
            using (var host = StartHost.Licensed())
            {
                // Without TestCaseRuleAssignment the method is not even listed.
                Assert.DoesNotContain(await host.Resolve<IMethodService>().GetAllMethodsAsync(), m => m.UniqueName == "TestRules");
            }

            using (var host = StartHost.Licensed(Feature.TestCaseRuleAssignment))
            {
                Assert.Contains(await host.Resolve<IMethodService>().GetAllMethodsAsync(), m => m.UniqueName == "TestRules");
                var test = await RulesTestAsync(host, 0, FaultToleranceType.AbsoluteRows, null, true, SmallAmounts);

                // Building the test works with TestCaseRuleAssignment alone; execution throws
                // instead of returning a result.
                var exception = await Assert.ThrowsAsync<NotLicensedException>(() => Given.ExecutionAsync(host, test.TestId));
                Assert.Equal((NotLicensedScopeType.Method, nameof(Feature.CSharpConsole)), (exception.ScopeType, exception.Scope));
            }
        }
    }
}
