/*
 * Runs tests end to end on CSV datasources and checks what an execution leaves behind. This covers
 * the licence gate, the saved run, test result and probe values, transient preview rows, and
 * defects with their paging and XLSX export. It also covers each comparison method's verdict,
 * errors from unreadable files, and cancellation of a running command. Given builds the
 * datasources and tests, and Given.ExecutionAsync runs a test and returns its result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NPOI.XSSF.UserModel;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class ExecutionTests
    {
        /// <summary>
        /// SUM(amount) over Orders is 10.5 + 20 + 30 = 60.5, the figure the comparison tests
        /// measure against.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";
        /// <summary>
        /// Shipped matches Orders on id 1. It has a different amount for id 2 (25 against 20),
        /// lacks id 3 and adds id 4.
        /// </summary>
        private const string Shipped = "id,amount\n1,10.5\n2,25\n4,30\n";

        [Fact]
        public async Task FromTheStartExecutingATestIsRefusedWithoutLicence()
        {
            using var host = new StartHost();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");

            // The test can be created without a licence, but executing it is refused, and the
            // exception names the datasource as the unlicensed scope.
            var exception = await Assert.ThrowsAsync<NotLicensedException>(() => Given.ExecutionAsync(host, test.TestId));
            Assert.Equal(NotLicensedScopeType.Datasource, exception.ScopeType);
        }

        [Fact]
        public async Task AnExecutedTestSavesItsRunResultAndProbeValues()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT SUM(amount) FROM [FILE]", "SELECT 60.5");
            await host.Resolve<ITestService>().UpdateTestAsync(test.TestId, test.Name, test.Description, test.DocumentationUrl, test.MethodId,
                "var summary = await ExecuteAsync(); AttachToTestResult(summary.TestResultId, \"checked\", System.Guid.Empty);", test.Tags, TestStatus.Approved, test.IssueProcessing);

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal((int)TestResultStatusEnum.Success, result.StatusId);
            Assert.Contains($"<![CDATA[{Guid.Empty}]]>", result.PayloadXmlString);
            // Both probes yield 60.5: the sum from the file and the constant from the second
            // query.
            Assert.Equal(new decimal?[] { 60.5m, 60.5m }, result.ProbeValues.Select(pv => pv.ValueNumeric).ToArray());
            var run = await host.Resolve<ITestService>().GetRunByIdAsync(result.RunId, true);
            Assert.NotNull(run.FinishedAt);
            Assert.Equal((int)RunScopeEnum.Test, run.RunScopeId);
        }

        [Fact]
        public async Task ATransientProbeReturnsPreviewRows()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.AllRows, "SELECT * FROM [FILE] ORDER BY id", "SELECT 1");
            var probe = (await host.Resolve<ITestService>().GetProbesOfTestAsync(test.TestId)).First();

            // TakeRows = 2 limits the preview to the first two rows of the ordered query, ids 1
            // and 2.
            var command = new TakeProbeTransientCommand { ProbeId = probe.ProbeId, TakeRows = 2 };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            var rows = (DataTable)command.Result.TransientProbeValue;
            // Ids are converted to long before comparing, so the check does not depend on the
            // column type the CSV reader returns.
            Assert.Equal(new object[] { 1L, 2L }, rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["id"])).Cast<object>().ToArray());
        }

        [Fact]
        public async Task AFailingComparisonSavesDefectsThatTheResultReadsAndExports()
        {
            using var host = StartHost.Licensed();
            var orders = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var shipped = await Given.CsvDatasourceAsync(host, "shipped", Shipped, "id:INT32,amount:DECIMAL");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("orders shipped", "", null, Given.MethodId(host, "ExactEqual"), "");
            // Both probes return all rows keyed on "id", so the comparison matches rows by id
            // across the two files.
            await testService.CreateDynamicProbeAsync(test.TestId, "orders", "", orders.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            await testService.CreateDynamicProbeAsync(test.TestId, "shipped", "", shipped.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.AllRows, null, null, "id", null);
            await testService.ActivateTestAsync(test.TestId);

            var first = await Given.ExecutionAsync(host, test.TestId);
            // The test runs twice so the second result has an earlier one for
            // GetPreviousTestResultAsync to return.
            var second = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal((int)TestResultStatusEnum.Failed, second.StatusId);
            // The files differ in three ids: id 2 by amount, id 3 only in orders and id 4 only in
            // shipped. The assertions expect a total of 1 under code 103 and 2 under code 104.
            Assert.Contains(second.DefectStats, d => d.Code == 103 && d.Total == 1);
            Assert.Equal(2, second.DefectStats.Where(d => d.Code == 104).Sum(d => d.Total));
            Assert.Equal(first.TestResultId, (await testService.GetPreviousTestResultAsync(second.TestResultId)).TestResultId);
            var defects = await testService.GetDefectsByProbeValueIdAsync(second.ProbeValues.Last().ProbeValueId, new List<int> { 103, 104 }, null);
            Assert.NotEmpty(defects.Items);
            // The filter is limited to failed results of the second execution's run, ordered by
            // descending TestResultId. That run holds exactly the second result.
            var paged = await testService.GetTestResultsOfRunAsync(second.RunId, null, new List<TestResultStatusEnum> { TestResultStatusEnum.Failed }, "desc(TestResultId)");
            Assert.Equal(second.TestResultId, paged.Items.Single().TestResultId);

            var xlsx = await host.Resolve<IExportService>().ExportTestResultAsXlsxAsync(second.TestResultId);
            var workbook = new XSSFWorkbook(new MemoryStream(xlsx));
            Assert.Equal("Overview", workbook.GetSheetAt(0).SheetName);
            // The export's first sheet is named "Overview", and the workbook has at least three
            // sheets.
            Assert.True(workbook.NumberOfSheets >= 3);
        }

        /// <summary>
        /// The first probe is always 60.5. ExactEqual passes only on 60.5 and NotEqual passes only
        /// on a different value. With the value 0.05, ApproxEqual passes for 61, which is 0.5 off,
        /// and fails for 90, which is 29.5 off.
        /// </summary>
        [Theory]
        [InlineData("ExactEqual", "SELECT 60.5", null, TestResultStatusEnum.Success)]
        [InlineData("ExactEqual", "SELECT 60", null, TestResultStatusEnum.Failed)]
        [InlineData("NotEqual", "SELECT 60", null, TestResultStatusEnum.Success)]
        [InlineData("NotEqual", "SELECT 60.5", null, TestResultStatusEnum.Failed)]
        [InlineData("ApproxEqual", "SELECT 61", 0.05, TestResultStatusEnum.Success)]
        [InlineData("ApproxEqual", "SELECT 90", 0.05, TestResultStatusEnum.Failed)]
        public async Task TheMethodsCompareTheProbes(string method, string secondQuery, double? maxDeviation, TestResultStatusEnum expected)
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, method, datasource, ProbeExtraction.FirstCell, "SELECT SUM(amount) FROM [FILE]", secondQuery);
            if (maxDeviation != null)
            {
                // The maxDeviation value is stored as the numeric value of the test parameter with
                // this fixed MethodParameterId.
                await host.Resolve<ITestService>().SetParametersOfTestAsync(test.TestId, new List<TestParameter> { new TestParameter { MethodParameterId = new Guid("180BC142-6818-4731-8F37-A4C0B573448B"), ValueNumeric = (decimal)maxDeviation } });
            }

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(expected, (TestResultStatusEnum)result.StatusId);
        }

        /// <summary>
        /// The limit is a test parameter. With 60000 the query passes, and with 0 the measured
        /// duration exceeds the limit, so the result is Failed.
        /// </summary>
        [Theory]
        [InlineData(60000, TestResultStatusEnum.Success)]
        [InlineData(0, TestResultStatusEnum.Failed)]
        public async Task QueryDurationComparesTheDurationWithTheMaximum(int maxDuration, TestResultStatusEnum expected)
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "QueryDuration", datasource, ProbeExtraction.FirstCell, "SELECT SUM(amount) FROM [FILE]");
            await host.Resolve<ITestService>().SetParametersOfTestAsync(test.TestId, new List<TestParameter> { new TestParameter { MethodParameterId = new Guid("08D40B7E-2292-4587-A013-384C02DFA320"), ValueNumeric = maxDuration } });

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(expected, (TestResultStatusEnum)result.StatusId);
        }

        [Fact]
        public async Task AProbeOnAnUnreadableFileGivesAnErrorResult()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL", file: "/nonexistent/orders.csv");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");

            var result = await Given.ExecutionAsync(host, test.TestId);

            // A probe that throws makes the whole test result Exception, not Failed.
            Assert.Equal(TestResultStatusEnum.Exception, (TestResultStatusEnum)result.StatusId);
            Assert.Contains(result.ProbeValues, pv => pv.StatusId == (int)ProbeValueStatusEnum.Exception && pv.Exception.Contains("nonexistent"));
        }

        [Fact]
        public async Task ACanceledCommandEndsTheWaitForIt()
        {
            using var host = StartHost.Licensed();
            // 300000 rows make the probe run long enough for the loop below to see it Running
            // before it finishes.
            var rows = string.Join("\n", Enumerable.Range(1, 300000).Select(i => $"{i},{i}.5"));
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id,amount\n" + rows + "\n", "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 1");
            var probe = (await host.Resolve<ITestService>().GetProbesOfTestAsync(test.TestId)).First();
            var dispatcher = host.Resolve<ICommandDispatcher>();

            var command = new TakeProbeTransientCommand { ProbeId = probe.ProbeId };
            var wait = dispatcher.DispatchCommandAndWaitAsync(command);
            // The command is cancelled only once it is Running, so the cancellation hits a command
            // that is actually executing.
            while (command.Status != CommandStatus.Running)
                await Task.Delay(10);
            await dispatcher.CancelCommandAsync(command.Id);

            // The wait must finish before the 30-second delay, which shows cancellation ends the
            // caller's wait instead of leaving it hanging.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(30000)));
            Assert.Equal(CommandStatus.Canceled, command.Status);
        }
    }
}
