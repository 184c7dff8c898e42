/*
 * Covers scripted code: script methods stored by IScriptingManager, a suite control script that
 * calls one, and the query helpers on the script globals. Each test uses its own host, and the CSV
 * datasources made through Given act as the files that scripts query with [FILE]. Orders has three
 * rows with amounts 10.5, 20 and 30, which the counts and filters below rely on.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Alerts;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class ScriptingTests
    {
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";

        [Fact]
        public async Task ScriptMethodsAreCreatedUpdatedValidatedAndDeleted()
        {
            using var host = new StartHost();
            var scriptingManager = host.Resolve<IScriptingManager>();
            var created = await scriptingManager.CreateScriptMethodAsync("doubles", "System.Text", "int Twice(int x) { return x * 2; }");
            // The update passes a script of two methods, and the stored name becomes Double, the
            // first method declared, not the name argument.
            var updated = await scriptingManager.UpdateScriptMethodAsync(created.ScriptMethodId, "doubles again", "", "int Double(int x) { return Twice(x / 2) * 2; } int Twice(int x) { return x * 2; }");

            Assert.Equal("Double", updated.Name);
            // The lookup by lowercase double finds the method, so names match regardless of case.
            Assert.Equal(created.ScriptMethodId, (await scriptingManager.GetScriptMethodByNameAsync("double")).ScriptMethodId);
            // The undeclared identifier two fails compilation, and one of the diagnostics names
            // it.
            var compileError = await Assert.ThrowsAsync<ScriptCompilationException>(() => scriptingManager.CreateScriptMethodAsync("", "", "int Half(int x) { return x / two; }"));
            Assert.Contains(compileError.CompilerErrors, d => d.GetMessage().Contains("two"));
            // A new script declaring Double again is refused even with another parameter type, so
            // the name alone must be unique.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => scriptingManager.CreateScriptMethodAsync("", "", "int Double(string s) { return s.Length * 2; }"));
            // A script that declares no method is refused with NotExistsException.
            await Assert.ThrowsAsync<NotExistsException>(() => scriptingManager.CreateScriptMethodAsync("", "", "var x = 1;"));

            await scriptingManager.DeleteScriptMethodAsync(created.ScriptMethodId);
            Assert.Empty(await scriptingManager.GetAllScriptMethodsAsync());
            await Assert.ThrowsAsync<NotExistsException>(() => scriptingManager.GetScriptMethodByIdAsync(created.ScriptMethodId));
        }

        [Fact]
        public async Task ASuiteControlScriptCallsAScriptMethodThatQueriesAFile()
        {
            using var host = StartHost.Licensed();
            var orders = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            // Two identical tests are created, so only the picks file can decide which of them
            // runs.
            var picked = await Given.TestAsync(host, "ExactEqual", orders, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var other = await Given.TestAsync(host, "ExactEqual", orders, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            await Given.CsvDatasourceAsync(host, "picks", "testId\n" + picked.TestId + "\n", "testId:INT32");
            var scriptingManager = host.Resolve<IScriptingManager>();
            // TestIdsIn reads the ids from a named datasource through QueryList, for the suite
            // control script to pass to ExecuteTestsByIds.
            await scriptingManager.CreateScriptMethodAsync("", "", "List<int> TestIdsIn(string datasource) { return QueryList(datasource, \"SELECT testId FROM [FILE]\").Select(id => Convert.ToInt32(id)).ToList(); }");
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("picked", "", "ExecuteTestsByIds(TestIdsIn(\"picks\"));");
            await scriptingManager.ValidateSuiteControlScriptAsync(suite.ControlScript);

            var command = new ExecuteSuiteCommand { SuiteId = suite.SuiteId, RunType = RunTypeEnum.Manual };
            // The command is awaited until it has run, and any failure is recorded on
            // command.Exception.
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            Assert.Null(command.Exception);
            using var scope = host.Scope();
            // Single requires exactly one suite run, and its results must hold only the picked
            // test.
            var run = scope.Resolve<DomainContext>().Runs.Single(r => r.RunScopeId == (int)RunScopeEnum.Suite);
            Assert.Equal(new[] { picked.TestId }, (await host.Resolve<ITestService>().GetTestResultsOfRunAsync(run.RunId)).Select(r => r.TestId));
            // TestIdsOf is not defined as a script method, so validating a script that calls it
            // fails to compile.
            await Assert.ThrowsAsync<ScriptCompilationException>(() => scriptingManager.ValidateSuiteControlScriptAsync("ExecuteTestsByIds(TestIdsOf(\"picks\"));"));
        }

        [Fact]
        public async Task TheScriptQueryHelpersReadATextfileDatasourceWithParameters()
        {
            using var host = StartHost.Licensed();
            await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            // The instance parameter minimum is 15, which the {{minimum}} placeholders below take.
            await host.Resolve<IInstanceService>().SetInstanceParameterAsync(1, "minimum", 15m, ParameterType.Numeric, true);
            using var scope = host.Scope();

            var globals = await host.Resolve<IScriptingManager>().BuildScriptAlertScriptGlobalAsync(scope, new EventContext(), CancellationToken.None);

            // Of the amounts 10.5, 20 and 30, two are above 15, so the count is 2.
            Assert.Equal(2L, Convert.ToInt64(globals.QueryValue("orders", "SELECT COUNT(*) FROM [FILE] WHERE amount > {{minimum}}")));
            // The value contains a single quote; the query below still runs and matches no id.
            globals.SetParameter("name", "x'y");
            Assert.Equal(0L, Convert.ToInt64(globals.QueryValue("orders", "SELECT COUNT(*) FROM [FILE] WHERE id = {{name}}")));
            Assert.Equal(new long[] { 2, 3 }, globals.QueryList("orders", "SELECT id FROM [FILE] WHERE amount > {{minimum}} ORDER BY id").Select(Convert.ToInt64));
            // No parameter named top is set, and the two rows returned (ids 1 and 2) show that the
            // placeholder took the value 3 after its colon.
            var table = globals.QueryTable("orders", "SELECT * FROM [FILE] WHERE id < {{top:3}}");
            Assert.Equal(new[] { "id", "amount" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            // ExecuteCommand is refused for a TextFile datasource; the message is read from the
            // innermost exception.
            var exception = Assert.ThrowsAny<Exception>(() => globals.ExecuteCommand("orders", "DELETE FROM [FILE]"));
            Assert.Contains("not available on a TextFile datasource", exception.GetBaseException().Message);
            // A datasource name that does not exist throws.
            Assert.ThrowsAny<Exception>(() => globals.QueryValue("nothing", "SELECT 1"));
        }
    }
}
