/*
 * Exercises the migration engine's round trip. The current database is exported and serialized
 * with camel-case names, then fed back for schema validation, model counts and an object-by-object
 * comparison with the database. Each test flattens the comparison into sorted "type name kind"
 * strings, so the order of the engine's messages doesn't matter. The tests cover an unchanged
 * database, a database changed after export, and a model that breaks the schema or names another
 * application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Migrations;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// The CSV has a header and two data rows and is the content of the file datasources below.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n";

        [Fact]
        public async Task AnExportedModelValidatesAndEqualsTheDatabase()
        {
            using var host = new StartHost();
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("constants", "", null, Given.MethodId(host, "ExactEqual"), "");
            await testService.CreateStaticProbeAsync(test.TestId, "two", "", null, null, 2m, null);
            await testService.CreateStaticProbeAsync(test.TestId, "also two", "", null, null, 2m, null);
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "suite.nightly", "", "// run");
            await testService.AddTestToSuiteAsync(test.TestId, suite.SuiteId);
            await host.Resolve<ISnippetManager>().CreateSnippetAsync("snippet.one", "ONE", "one", "", "SELECT 1", 1);
            var migrationEngine = host.Resolve<IMigrationEngine>();

            var json = await ExportJsonAsync(migrationEngine);
            var messages = new List<string>();
            var valid = await migrationEngine.ValidateJsonAsync(json, messages);
            var modelInfo = await migrationEngine.GetModelInfoAsync(json);
            var migrationInfo = await migrationEngine.GetMigrationInfoAsync(json);

            Assert.Empty(messages);
            Assert.True(valid);
            Assert.Equal("BrameLia", (string)JObject.Parse(json)["application"]);
            // The two static probes on the one test give ProbesCount 2. The suite and the snippet
            // give one each.
            Assert.Equal(("2.8.0", 1, 1, 2, 1), (modelInfo.ModelVersion, modelInfo.TestsCount, modelInfo.SuitesCount, modelInfo.ProbesCount, modelInfo.SnippetsCount));
            Assert.Equal(new[] { "Probe 1 AreEqual", "Probe 2 AreEqual", "Snippet one AreEqual", "Suite nightly AreEqual", "Test constants AreEqual" }, Lines(migrationInfo));
        }

        [Fact]
        public async Task MigrationInfoListsWhatTheModelWouldAddUpdateAndDelete()
        {
            using var host = new StartHost();
            var orders = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            var test = await Given.TestAsync(host, "ExactEqual", orders, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 2");
            var migrationEngine = host.Resolve<IMigrationEngine>();
            var json = await ExportJsonAsync(migrationEngine);
            // This comparison is taken right after export, so every object in it still matches the
            // database.
            var before = await migrationEngine.GetMigrationInfoAsync(json);

            var datasourceService = host.Resolve<IDatasourceService>();
            await datasourceService.UpdateDatasourceAsync(orders.DatasourceId, "orders", "changed", orders.Type, orders.DialectId, orders.ConnectionString, null);
            await Given.CsvDatasourceAsync(host, "shipped", Orders, "id:INT32,amount:DECIMAL");
            await host.Resolve<ITestService>().DeleteTestAsync(test.TestId);
            // The same json is compared again after the changes. The new description turns orders
            // into an Update. The datasource created after export is not in the model, so it is a
            // Delete. The deleted test is in the model but not in the database, so it is an Add.
            // The assertion expects no probe lines in this list.
            var migrationInfo = await migrationEngine.GetMigrationInfoAsync(json);

            Assert.Equal(new[] { "Datasource orders AreEqual", "Probe 1 AreEqual", "Probe 2 AreEqual", "Test " + test.Name + " AreEqual" }, Lines(before));
            Assert.Equal(new[] { "Datasource orders Update", "Datasource shipped Delete", "Test " + test.Name + " Add" }, Lines(migrationInfo));
        }

        [Fact]
        public async Task AModelThatBreaksTheSchemaOrComesFromAnotherApplicationIsRefused()
        {
            using var host = new StartHost();
            var migrationEngine = host.Resolve<IMigrationEngine>();
            var model = JObject.Parse(await ExportJsonAsync(migrationEngine));
            model.Remove("tests");
            // Two schema faults: a required array is removed and suites becomes a string. The
            // assertions expect a message for each of them.
            model["suites"] = "none";

            var messages = new List<string>();
            var valid = await migrationEngine.ValidateJsonAsync(model.ToString(), messages);
            // The application is renamed only after validation, so the schema messages above come
            // from the model with its own name. GetModelInfoAsync must then throw for the foreign
            // name.
            model["application"] = "Other";
            var foreign = await Assert.ThrowsAsync<Exception>(() => migrationEngine.GetModelInfoAsync(model.ToString()));

            Assert.False(valid);
            Assert.Contains(messages, m => m.Contains("PropertyRequired: #/tests"));
            Assert.Contains(messages, m => m.Contains("ArrayExpected: #/suites"));
            Assert.Contains("Must be 'BrameLia'", foreign.Message);
        }

        private static async Task<string> ExportJsonAsync(IMigrationEngine migrationEngine)
        {
            var model = await migrationEngine.ExportAsync();
            // Camel case gives the lower-case property names that the schema paths such as #/tests
            // and the "application" lookup rely on.
            return JsonConvert.SerializeObject(model, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        private static string[] Lines(MigrationInfo migrationInfo)
        {
            // Sorting removes any dependence on message order. For example, an unchanged test
            // named constants yields "Test constants AreEqual".
            return migrationInfo.Messages.Select(m => $"{m.SubjectType} {m.SubjectName} {m.MigrationMessageType}").OrderBy(l => l).ToArray();
        }
    }
}
