/*
 * Covers the whole life of a test definition: create, update, copy, deactivate, suite membership
 * and delete, and also the probes, rules and parameters that belong to a test. It also shows how a
 * copy rebinds rules to its own copied probes. Tests are built either through the Given helpers on
 * a one-row CSV datasource or directly, with a method looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class TestDefinitionTests
    {
        [Fact]
        public async Task TestsAreCreatedUpdatedCopiedActivatedPutIntoSuitesAndDeleted()
        {
            using var host = new StartHost();
            var testService = host.Resolve<ITestService>();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");
            // Given.TestAsync gives the test two probes, and the copy below keeps both.
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 1");

            await testService.UpdateTestAsync(test.TestId, "count", "counts the orders", null, test.MethodId, "", "orders", TestStatus.Active, IssueProcessingMode.Disabled);
            // The copy takes the updated name with the suffix " (1)". Deactivating the original
            // afterwards does not touch the copy.
            var copy = await testService.CopyTestAsync(test.TestId);
            await testService.DeactivateTestAsync(test.TestId);
            // This overload takes no control script.
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "");
            await testService.AddTestToSuiteAsync(copy.TestId, suite.SuiteId);

            Assert.Equal("count (1)", copy.Name);
            Assert.Equal(2, (await testService.GetProbesOfTestAsync(copy.TestId)).Count);
            Assert.False((await testService.GetTestByIdAsync(test.TestId)).IsActive);
            Assert.Equal(new[] { copy.TestId }, (await testService.GetTestsOfSuiteAsync(suite.SuiteId)).Select(t => t.TestId));

            await testService.RemoveTestFromSuiteAsync(copy.TestId, suite.SuiteId);
            await testService.DeleteTestAsync(test.TestId);
            // Only the copy was in the suite, so once it is removed the suite counts zero tests.
            Assert.Equal(0, await testService.CountTestsOfSuiteAsync(suite.SuiteId));
            // Looking up a deleted test by id throws instead of returning null.
            await Assert.ThrowsAsync<NotExistsException>(() => testService.GetTestByIdAsync(test.TestId));
        }

        [Fact]
        public async Task ProbesParametersAndRulesBelongToTheirTest()
        {
            using var host = new StartHost();
            var testService = host.Resolve<ITestService>();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");
            // A test can be created without probes; the probes, the rule and the parameter are
            // added one by one below.
            var test = await testService.CreateTestAsync("rules", "", null, Given.MethodId(host, "TestRules"), "");

            // The create call returns a tuple whose Item1 is the probe, and the rule below is
            // bound to that probe's id.
            var dynamicProbe = await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", datasource.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            var staticProbe = await testService.CreateStaticProbeAsync(test.TestId, "expected", "", null, null, 3m, null);
            // The update switches the dynamic probe's extraction to SpecificColumns, and the
            // read-back below checks this.
            await testService.UpdateDynamicProbeAsync(dynamicProbe.Item1.ProbeId, datasource.DatasourceId, "SELECT id FROM [FILE]", 60, ProbeExtraction.SpecificColumns, null, "id", "id", null);
            await testService.UpdateStaticProbeAsync(staticProbe.Item1.ProbeId, null, null, 4m, null);
            // The rule's script reads the "id" column of each row the bound dynamic probe returns.
            var rule = await testService.CreateTestRuleAsync(test.TestId, "positive", "", true, 0m, FaultToleranceType.AbsoluteRows, "", "", "return Data(\"id\").Integer > 0;", "", dynamicProbe.Item1.ProbeId);
            await testService.UpdateTestRuleAsync(rule.TestRuleId, "positive ids", "", true, 1m, FaultToleranceType.RelativePercentage, "", "", rule.Script, "", dynamicProbe.Item1.ProbeId);
            // The parameter is keyed by its method parameter's GUID. ValueNumeric 5 reads back as
            // 5m.
            await testService.SetParametersOfTestAsync(test.TestId, new List<TestParameter> { new TestParameter { MethodParameterId = new Guid("85F30C26-B4E9-4AF1-BBA5-CFE172CDD2F4"), ValueNumeric = 5 } });

            var probes = await testService.GetProbesOfTestAsync(test.TestId);
            // Probe types are reported as the strings "DYNAMIC" and "STATIC", sorted here so their
            // order does not matter.
            Assert.Equal(new[] { "DYNAMIC", "STATIC" }, probes.Select(p => p.Type).OrderBy(t => t));
            Assert.Equal(ProbeExtraction.SpecificColumns, (await testService.GetDynamicProbeOnlyByIdAsync(dynamicProbe.Item1.ProbeId)).Extraction);
            // For a static probe, Item2 of the result holds the stored value, here 4 after the
            // update.
            Assert.Equal(4m, (await testService.GetStaticProbeByIdAsync(staticProbe.Item1.ProbeId)).Item2.ValueNumeric);
            Assert.Equal(FaultToleranceType.RelativePercentage, (await testService.GetRulesOfTestAsync(test.TestId)).Single().FaultToleranceType);
            Assert.Equal(5m, (await testService.GetParametersOfTestAsync(test.TestId)).Single().ValueNumeric);

            await testService.DeleteProbeAsync(staticProbe.Item1.ProbeId);
            await testService.DeleteTestRuleAsync(rule.TestRuleId);
            // Deleting the static probe leaves only the dynamic one, and deleting the rule leaves
            // none.
            Assert.Single(await testService.GetProbesOfTestAsync(test.TestId));
            Assert.Empty(await testService.GetRulesOfTestAsync(test.TestId));
        }

        [Fact]
        public async Task ATestWhoseRuleIsBoundToADeletedProbeIsCopiedWithThatRuleUnbound()
        {
            using var host = new StartHost();
            var testService = host.Resolve<ITestService>();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");
            var test = await testService.CreateTestAsync("rules", "", null, Given.MethodId(host, "TestRules"), "");
            var orders = await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", datasource.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            var expected = await testService.CreateStaticProbeAsync(test.TestId, "expected", "", null, null, 3m, null);
            await testService.CreateTestRuleAsync(test.TestId, "positive", "", true, 0m, FaultToleranceType.AbsoluteRows, "", "", "return Data(\"id\").Integer > 0;", "", orders.Item1.ProbeId);
            await testService.CreateTestRuleAsync(test.TestId, "expected", "", true, 0m, FaultToleranceType.AbsoluteRows, "", "", "return true;", "", expected.Item1.ProbeId);
            // The "expected" rule stays after its probe is deleted.
            await testService.DeleteProbeAsync(expected.Item1.ProbeId);

            var copy = await testService.CopyTestAsync(test.TestId);

            var copiedProbe = Assert.Single(await testService.GetProbesOfTestAsync(copy.TestId));
            // Sorted by name, the rules are "expected" and then "positive". The rule whose probe
            // was deleted is copied unbound (null), and "positive" is bound to the copy's own
            // probe, not to the original's.
            Assert.Equal(new int?[] { null, copiedProbe.ProbeId }, (await testService.GetRulesOfTestAsync(copy.TestId)).OrderBy(r => r.Name).Select(r => r.BoundToProbeId));
        }
    }
}
