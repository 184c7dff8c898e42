/*
 * Creates datasources, tests and test runs for the tests through services resolved from the host
 * and through the domain context. The datasource helpers first write their source file into the
 * host folder and then register it. TestAsync relies on MethodId to find the method by name.
 * ExecutionAsync runs a test through the command dispatcher and reads back the latest stored
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Services;

namespace VELVERO.BrameLia.Tests
{
    /// <summary>
    /// Builds the objects the jobs work on through the start's own services.
    /// </summary>
    internal static class Given
    {
        /// <summary>
        /// Looks up the method in a fresh scope. Single throws if no method, or more than one, has
        /// that unique name.
        /// </summary>
        public static Guid MethodId(StartHost host, string uniqueName)
        {
            using var scope = host.Scope();
            return scope.Resolve<DomainContext>().Methods.Single(m => m.UniqueName == uniqueName).MethodId;
        }

        /// <summary>
        /// A Textfile datasource over a CSV file with a header line; columns as "name:TYPE,...".
        /// </summary>
        public static Task<Datasource> CsvDatasourceAsync(StartHost host, string name, string csv, string columns, string file = null)
        {
            // The CSV is always written into the host folder, even when file gives another path.
            // That path may hold a placeholder such as "{{folder}}", which a run fills from an
            // instance parameter.
            var path = host.WriteFile(name + ".csv", csv);
            return host.Resolve<IDatasourceService>().CreateDatasourceAsync(name, "", DatasourceType.Textfile, (int)DialectType.Csv, "", new Dictionary<string, Tuple<object, bool>>
            {
                ["TEXTFILE.FILENAME"] = Tuple.Create<object, bool>(file ?? path, false),
                ["TEXTFILE.ENCODING"] = Tuple.Create<object, bool>("UTF-8", false),
                ["TEXTFILE.STRINGQUALIFIER"] = Tuple.Create<object, bool>("\"", false),
                ["TEXTFILE.SKIPLINES"] = Tuple.Create<object, bool>(0, false),
                ["TEXTFILE.HASHEADER"] = Tuple.Create<object, bool>(true, false),
                ["TEXTFILE.FIELDDELIMITER"] = Tuple.Create<object, bool>(",", false),
                ["TEXTFILE.COLUMNDEFINITIONS"] = Tuple.Create<object, bool>(ColumnDefinitions(columns), false)
            });
        }

        /// <summary>
        /// An ODBC datasource over a new SQLite file (SQLite ODBC driver) that the given SQL fills.
        /// </summary>
        public static Task<Datasource> OdbcDatasourceAsync(StartHost host, string name, string sql)
        {
            // The SQL runs once against a new database file in the host folder, and the connection
            // is closed before the datasource is registered over that file.
            var file = System.IO.Path.Combine(host.Folder, name + ".db");
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            return host.Resolve<IDatasourceService>().CreateDatasourceAsync(name, "", DatasourceType.Odbc, (int)DialectType.Csv, $"Driver=SQLite3;Database={file};");
        }

        /// <summary>
        /// Turns "name:TYPE" pairs into a JSON array of enabled columns. For example,
        /// "id:INT32,amount:DECIMAL" gives
        /// [{Name:"id",DataType:"INT32",IsEnabled:true},{Name:"amount",DataType:"DECIMAL",IsEnabled:true}].
        /// A pair without ':' throws IndexOutOfRangeException.
        /// </summary>
        public static JArray ColumnDefinitions(string columns)
        {
            return new JArray(columns.Split(',').Select(c => new JObject { ["Name"] = c.Split(':')[0], ["DataType"] = c.Split(':')[1], ["IsEnabled"] = true }));
        }

        /// <summary>
        /// An active test of the method with one dynamic probe per query on the datasource.
        /// </summary>
        public static async Task<Test> TestAsync(StartHost host, string method, Datasource datasource, ProbeExtraction extraction, params string[] queries)
        {
            var testService = host.Resolve<ITestService>();
            // A new GUID keeps test names distinct when one host holds several tests of the same
            // method.
            var test = await testService.CreateTestAsync(method + " " + Guid.NewGuid().ToString("n"), "", null, MethodId(host, method), "");
            var number = 0;
            foreach (var query in queries)
            {
                // The pre-increment numbers the probes "probe 1", "probe 2" and so on, in query
                // order.
                await testService.CreateDynamicProbeAsync(test.TestId, "probe " + ++number, "", datasource.DatasourceId, query, extraction, null, null, null, null);
            }

            return await testService.ActivateTestAsync(test.TestId);
        }

        /// <summary>
        /// Executes the test through the dispatcher as the program does and returns its newest result with details.
        /// </summary>
        public static async Task<TestResult> ExecutionAsync(StartHost host, int testId)
        {
            var command = new ExecuteTestCommand { TestId = testId, RunType = RunTypeEnum.Manual };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            // A failed run is reported on the command, so it is rethrown here to fail the calling
            // test.
            if (command.Exception != null)
                throw command.Exception;

            using var scope = host.Scope();
            // The result with the highest id is taken as the newest. Max throws if the test has no
            // stored result.
            var testResultId = scope.Resolve<DomainContext>().TestResults.Where(tr => tr.TestId == testId).Max(tr => tr.TestResultId);
            return await host.Resolve<ITestService>().GetTestResultByIdAsync(testResultId, true);
        }
    }
}
