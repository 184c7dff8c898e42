/*
 * Checks that probes read data from CSV text files and Excel workbooks, and that a permanent
 * workspace writes its rows to disk. Each probe test starts a licensed host, builds a datasource
 * over the shared Rows and creates an ExactEqual test with a dynamic probe. It then dispatches a
 * TakeProbeTransientCommand and reads the value the command holds in its Result. The workbook
 * helper writes the same rows to an .xlsx file, so both datasource kinds are held to the same
 * expected numbers.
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
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using VELVERO.BrameLia.Server.Engine.Workspaces.Metadata;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class FileDatasourceTests
    {
        /// <summary>
        /// The expected values below follow from these rows. The amounts sum to 10.5 + 20.0 + 30.0
        /// = 60.5, and two of the three rows have region "north".
        /// </summary>
        private static readonly object[][] Rows = { new object[] { 1, 10.5, "north" }, new object[] { 2, 20.0, "south" }, new object[] { 3, 30.0, "north" } };

        [Theory]
        [InlineData("Textfile")]
        [InlineData("Excel")]
        public async Task ProbesAreExtractedFromTextfilesAndWorkbooksInEveryKind(string kind)
        {
            using var host = StartHost.Licensed();
            // Both kinds get the same column types, so every extraction below must give the same
            // value whichever branch built the datasource.
            var datasource = kind == "Textfile" ? await Given.CsvDatasourceAsync(host, "orders", "id,amount,region\n" + string.Join("\n", Rows.Select(r => string.Join(",", r))) + "\n", "id:INT32,amount:DECIMAL,region:STRING")
                : await workbookDatasourceAsync(host);
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("extractions", "", null, Given.MethodId(host, "ExactEqual"), "");

            // Creates a fresh probe for each call and takes it transiently. The name joins
            // extraction, column, function and query length, so each probe of the test has a
            // different name. For example, the COUNT query below differs from the first FirstCell
            // probe only in its longer query. Every probe is keyed by "id".
            async Task<object> takeAsync(ProbeExtraction extraction, string column = null, string function = null, string query = "SELECT * FROM [FILE] ORDER BY id")
            {
                var probe = await testService.CreateDynamicProbeAsync(test.TestId, extraction + column + function + query.Length, "", datasource.DatasourceId, query, extraction, function, column, "id", null);
                var command = new TakeProbeTransientCommand { ProbeId = probe.Item1.ProbeId };
                await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
                // Failures are read from command.Exception, so it is checked before Result is
                // used.
                Assert.Null(command.Exception);
                return command.Result.TransientProbeValue;
            }

            // ORDER BY id makes id 1 the first row. So FirstCell gives 1, SpecificCell on amount
            // gives 10.5, and FirstRow gives the "north" row.
            Assert.Equal(1, Convert.ToInt32(await takeAsync(ProbeExtraction.FirstCell)));
            Assert.Equal(10.5m, Convert.ToDecimal(await takeAsync(ProbeExtraction.SpecificCell, "amount")));
            Assert.Equal("north", ((DataTable)await takeAsync(ProbeExtraction.FirstRow)).Rows[0]["region"]);
            // Only "region" is requested; the key column id is filtered out before comparing, so
            // the assertion holds whether or not the extraction adds it.
            Assert.Equal(new[] { "region" }, ((DataTable)await takeAsync(ProbeExtraction.SpecificColumns, "region")).Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n => n != "id"));
            Assert.Equal(3, ((DataTable)await takeAsync(ProbeExtraction.AllRows)).Rows.Count);
            // SUM over amount gives 10.5 + 20 + 30 = 60.5. The last case counts the two "north"
            // rows through the query itself rather than through a probe function.
            Assert.Equal(60.5m, Convert.ToDecimal(await takeAsync(ProbeExtraction.Function, "amount", "SUM")));
            Assert.Equal(2, Convert.ToInt32(await takeAsync(ProbeExtraction.FirstCell, query: "SELECT COUNT(*) FROM [FILE] WHERE region = 'north'")));
        }

        [Fact]
        public async Task ACountFunctionProbeCountsOnlyTheRowsOfItsFilter()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id,amount,region\n" + string.Join("\n", Rows.Select(r => string.Join(",", r))) + "\n", "id:INT32,amount:DECIMAL,region:STRING");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("count", "", null, Given.MethodId(host, "ExactEqual"), "");
            // COUNT has no column and no key here; only the trailing filter region = 'north' can
            // bring the three rows down to the expected 2.
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "north", "", datasource.DatasourceId, "SELECT * FROM [FILE]", ProbeExtraction.Function, "COUNT", null, null, "region = 'north'");

            var command = new TakeProbeTransientCommand { ProbeId = probe.Item1.ProbeId };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            Assert.Null(command.Exception);
            Assert.Equal(2, Convert.ToInt32(command.Result.TransientProbeValue));
        }

        [Fact]
        public async Task AWorkbookRowAfterABlankRowInsideTheAreaIsImported()
        {
            using var host = StartHost.Licensed();
            // The last data row is placed one sheet row lower, leaving Excel row 4 empty inside
            // area A1:C5. The sum is 60.5 only if the row after the gap is read.
            var datasource = await workbookDatasourceAsync(host, blankRowBeforeLast: true);
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("sum", "", null, Given.MethodId(host, "ExactEqual"), "");
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "sum", "", datasource.DatasourceId, "SELECT SUM(amount) FROM [Sheet]", ProbeExtraction.FirstCell, null, null, null, null);

            var command = new TakeProbeTransientCommand { ProbeId = probe.Item1.ProbeId };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            Assert.Null(command.Exception);
            Assert.Equal(60.5m, Convert.ToDecimal(command.Result.TransientProbeValue));
        }

        [Fact]
        public async Task APermanentWorkspaceKeepsItsRowsInAFileOfTheWorkspaceDirectory()
        {
            // Each run gets its own directory under the temp path, named from a new GUID and
            // passed as a configuration argument. Trimming a trailing '/' keeps the path from
            // holding a double separator.
            using var host = new StartHost(null, "--Workspace:Directory=" + Path.GetTempPath().TrimEnd('/') + "/bramelia-workspace-" + Guid.NewGuid().ToString("n"));
            // The directory is read back from configuration, so the file check uses the path the
            // host was given.
            var directory = host.Resolve<Microsoft.Extensions.Configuration.IConfiguration>()["Workspace:Directory"];
            var workspace = host.Resolve<WorkspaceFactory>().GetWorkspace(WorkspaceMode.Permanent);

            var table = await workspace.CreateTableAsync("orders", new List<WorkspaceTableColumn> { new WorkspaceTableColumn { Name = "id", DataType = typeof(int) } });
            // Rows are added between BeginAddRows and EndAddRows, and the query runs only after
            // EndAddRows.
            await workspace.BeginAddRows(table);
            await workspace.AddRowAsync(table, new List<object> { 7 });
            await workspace.EndAddRows(table);

            // The stored int is compared through Convert.ToInt64, so the assertion holds whether
            // the value returns as int or long.
            Assert.Equal(7L, Convert.ToInt64((await workspace.QueryTableAsync(table, "SELECT id FROM [orders]", null)).Rows[0][0]));
            Assert.True(File.Exists(Path.Combine(directory, "workspace.sqlite")));
            // The directory is removed only when the assertions above pass; a failing run leaves
            // it in the temp path.
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Writes Rows to a one-sheet workbook in the host folder and registers an Excel datasource
        /// over it, with a header and the same column definitions as the CSV. The header sits at
        /// sheet row 0 and the data at rows 1 to 3. With blankRowBeforeLast the last row moves from
        /// 3 to 4, and the area grows from A1:C4 to A1:C5 so it still covers that row.
        /// </summary>
        private static Task<Datasource> workbookDatasourceAsync(StartHost host, bool blankRowBeforeLast = false)
        {
            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet("orders");
            var header = sheet.CreateRow(0);
            // Creates the three header cells, then fills each one from the name list by its
            // ColumnIndex.
            new[] { "id", "amount", "region" }.Select((name, i) => header.CreateCell(i)).ToList().ForEach(c => c.SetCellValue(new[] { "id", "amount", "region" }[c.ColumnIndex]));
            for (var i = 0; i < Rows.Length; i++)
            {
                var row = sheet.CreateRow(i + 1 + (blankRowBeforeLast && i == Rows.Length - 1 ? 1 : 0));
                // Numeric cells take doubles, so id and amount are written as doubles; the column
                // definitions declare them INT32 and DECIMAL.
                row.CreateCell(0).SetCellValue(Convert.ToDouble(Rows[i][0]));
                row.CreateCell(1).SetCellValue(Convert.ToDouble(Rows[i][1]));
                row.CreateCell(2).SetCellValue((string)Rows[i][2]);
            }

            var path = Path.Combine(host.Folder, "orders.xlsx");
            using (var file = File.Create(path))
                workbook.Write(file);

            return host.Resolve<IDatasourceService>().CreateDatasourceAsync("orders", "", DatasourceType.Excel, (int)DialectType.Xlsx, "", new Dictionary<string, Tuple<object, bool>>
            {
                ["EXCEL.FILENAME"] = Tuple.Create<object, bool>(path, false),
                ["EXCEL.WORKSHEET"] = Tuple.Create<object, bool>("orders", false),
                ["EXCEL.AREA"] = Tuple.Create<object, bool>(blankRowBeforeLast ? "A1:C5" : "A1:C4", false),
                ["EXCEL.HASHEADER"] = Tuple.Create<object, bool>(true, false),
                ["EXCEL.COLUMNDEFINITIONS"] = Tuple.Create<object, bool>(Given.ColumnDefinitions("id:INT32,amount:DECIMAL,region:STRING"), false)
            });
        }
    }
}
