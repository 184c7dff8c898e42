/*
 * Runs probes against each datasource kind and checks the values they return. The endpoints are
 * local: an HttpListener on loopback serves the REST and Dataverse cases, a SQLite script backs
 * the ODBC case, and CSV files in the host folder back the SAP case. Every probe goes through
 * takeAsync. It creates a throwaway test holding one dynamic probe, stores the given placeholder
 * values as instance parameters, dispatches a TakeProbeTransientCommand and returns the transient
 * value. connectivityAsync dispatches a TestConnectivityCommand and returns its result code. Other
 * tests check licence gating, provider errors on datasources that cannot connect here, and how
 * passwords are masked in the displayed connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class DatasourceKindTests
    {
        [Fact]
        public async Task ARestProbeAppliesItsExtractScriptToTheResponseOfTheEndpoint()
        {
            // The handler answers only /orders with region=north and returns 404 for anything
            // else. The probe therefore succeeds only if {{region}} in the path was replaced by
            // the instance parameter value "north".
            using var server = new LoopbackHttpServer(request => request.Url.AbsolutePath == "/orders" && request.QueryString["region"] == "north"
                ? "{\"total\": 2, \"orders\": [{\"id\": 1, \"amount\": 10.5}, {\"id\": 3, \"amount\": 30}]}" : null);
            using var host = StartHost.Licensed(Feature.HABOOH_DATASOURCES);
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("shop", "", DatasourceType.Rest, (int)DialectType.RestGet,
                "{\"endpoint\": \"" + server.Url + "\", \"authenticationType\": \"KEY\", \"authenticationKeyPosition\": \"HEADER\", \"authenticationKeyName\": \"X-Key\", \"authenticationKeyValue\": \"secret\"}");

            // The escaped quotes become the JSON string return (long)((JObject)Response)["total"].
            // This script reads the "total" field, 2, from the parsed response.
            var total = await takeAsync(host, datasource, "{\"path\": \"orders?region={{region}}\", \"method\": \"GET\", \"responseContentType\": \"application/json\", \"extractScript\": \"return (long)((Newtonsoft.Json.Linq.JObject)Response)[\\\"total\\\"];\"}",
                ProbeExtraction.FirstCell, ("region", "north"));

            Assert.Equal(2L, total);
            // Single() also checks that the probe made exactly one HTTP request.
            Assert.Equal("secret", server.Requests.Single().Headers["X-Key"]);
        }

        [Fact]
        public async Task ARestKeyOnTheQueryStringReachesTheEndpointWhole()
        {
            // This handler answers every request, so only the query string sent is under test.
            using var server = new LoopbackHttpServer(request => "{\"total\": 2}");
            using var host = StartHost.Licensed(Feature.HABOOH_DATASOURCES);
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("shop", "", DatasourceType.Rest, (int)DialectType.RestGet,
                "{\"endpoint\": \"" + server.Url + "\", \"authenticationType\": \"KEY\", \"authenticationKeyPosition\": \"QUERY\", \"authenticationKeyName\": \"key\", \"authenticationKeyValue\": \"a+b/c==&d\"}");

            await takeAsync(host, datasource, "{\"path\": \"orders\", \"method\": \"GET\", \"responseContentType\": \"application/json\", \"extractScript\": \"return (long)((Newtonsoft.Json.Linq.JObject)Response)[\\\"total\\\"];\"}", ProbeExtraction.FirstCell);

            Assert.Equal("a+b/c==&d", server.Requests.Single().QueryString["key"]);
        }

        [Fact]
        public async Task AnOdbcDatasourceAnswersProbesOfSeveralKindsAndItsConnectivityCheck()
        {
            using var host = StartHost.Licensed();
            var datasource = await Given.OdbcDatasourceAsync(host, "shop", "CREATE TABLE orders (id INTEGER, amount REAL, region TEXT); INSERT INTO orders VALUES (1, 10.5, 'north'), (2, 20, 'south'), (3, 30, 'north');");
            var datasourceService = host.Resolve<IDatasourceService>();
            // An ODBC datasource naming a driver that does not exist. Its connectivity check is
            // expected to report "EXCEPTION".
            var broken = await datasourceService.CreateDatasourceAsync("broken", "", DatasourceType.Odbc, (int)DialectType.Csv, "Driver=NoSuchDriver;Database=x;");

            // Convert.ToInt64 makes the assertion independent of the integer type the driver
            // returns for COUNT(*).
            Assert.Equal(2L, Convert.ToInt64(await takeAsync(host, datasource, "SELECT COUNT(*) FROM orders WHERE region = {{region}}", ProbeExtraction.FirstCell, ("region", "north"))));
            Assert.Equal(3, ((DataTable)await takeAsync(host, datasource, "SELECT id, amount FROM orders", ProbeExtraction.AllRows)).Rows.Count);
            // FirstRow still yields a DataTable, and its first row is order 2, whose region is
            // 'south'.
            Assert.Equal("south", ((DataTable)await takeAsync(host, datasource, "SELECT * FROM orders WHERE id = 2", ProbeExtraction.FirstRow)).Rows[0]["region"]);
            Assert.Equal(new[] { "OK", "EXCEPTION" }, new[] { await connectivityAsync(host, datasource), await connectivityAsync(host, broken) });
        }

        [Fact]
        public async Task ADataverseDatasourceQueriesTheWebApiWithATokenFromItsCredentials()
        {
            // Only /token is reachable without a token, and it returns "t0ken" only when the form
            // body holds client_secret=s3cret. Every other path needs "Bearer t0ken", so a wrong
            // secret or a missing header ends in 404.
            using var server = new LoopbackHttpServer(request =>
            {
                if (request.Url.AbsolutePath == "/token")
                    return new StreamReader(request.InputStream).ReadToEnd().Contains("client_secret=s3cret") ? "{\"access_token\": \"t0ken\"}" : null;
                if (request.Headers["Authorization"] != "Bearer t0ken")
                    return null;
                // Paths ending in /WhoAmI get a user object. Every other authorised path gets two
                // accounts, and only the first carries an @odata.etag field.
                return request.Url.AbsolutePath.EndsWith("/WhoAmI") ? "{\"UserId\": \"1\"}"
                    : "{\"value\": [{\"@odata.etag\": \"x\", \"id\": 1, \"name\": \"Contoso\", \"revenue\": 100}, {\"id\": 2, \"name\": \"Fabrikam\", \"revenue\": 2.5}]}";
            });
            using var host = StartHost.Licensed();
            // server.Url ends with "/", so appending "token" gives the /token path the handler
            // checks.
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("crm", "", DatasourceType.Dataverse, (int)DialectType.OData,
                "{\"dataverseUrl\": \"" + server.Url + "\", \"dataverseTokenUrl\": \"" + server.Url + "token\", \"dataverseClientId\": \"app\", \"dataverseClientSecret\": \"s3cret\"}");

            var accounts = (DataTable)await takeAsync(host, datasource, "accounts?$select=id,name,revenue", ProbeExtraction.AllRows);

            Assert.Equal(new[] { "Contoso", "Fabrikam" }, accounts.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            // SUM over revenue adds 100 and 2.5, giving 102.5.
            Assert.Equal(102.5m, Convert.ToDecimal(await takeAsync(host, datasource, "accounts", ProbeExtraction.Function, function: "SUM", column: "revenue")));
            Assert.Equal("OK", await connectivityAsync(host, datasource));
            // The probe's relative query "accounts..." is sent under /api/data/v9.2/ of the
            // configured Dataverse URL.
            Assert.Contains(server.Requests, r => r.Url.AbsolutePath == "/api/data/v9.2/accounts");
        }

        [Fact]
        public async Task ASapQueryReadsTheSystemsDataWithItsSelectionRangesApplied()
        {
            using var host = StartHost.Licensed(Feature.SAP_DATASOURCES);
            // The folder created is <host>/sap/StandardArea/MM. Going up two Parents gives
            // <host>/sap, which becomes ASHOST below. So the query's workSpace, userGroup and
            // queryName map to StandardArea/MM/ORDERS.csv.
            var system = Directory.CreateDirectory(Path.Combine(host.Folder, "sap", "StandardArea", "MM")).Parent.Parent.FullName;
            File.WriteAllText(Path.Combine(system, "StandardArea", "MM", "ORDERS.csv"), "ID,MENGE,WERK\n1,5,1000\n2,7,1000\n3,8,2000\n4,20,1000\n");
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("erp", "", DatasourceType.Sap, (int)DialectType.SapRfc, $"ASHOST={system} CLIENT=800 USER=tester PASSWD=secret LANG=EN");

            // MENGE values are 5, 7, 8 and 20. Including 5..8 keeps 5, 7 and 8. Excluding EqualTo
            // 7 then drops 7, so SUM(MENGE) = 5 + 8 = 13. WERK is not filtered.
            var query = "{\"type\": \"Query\", \"workSpace\": \"StandardArea\", \"userGroup\": \"MM\", \"queryName\": \"ORDERS\", \"queryParameters\": [{\"name\": \"MENGE\", \"ranges\": ["
                + "{\"sign\": \"Including\", \"option\": \"Between\", \"lowValue\": \"5\", \"highValue\": \"8\"}, {\"sign\": \"Excluding\", \"option\": \"EqualTo\", \"value\": \"7\"}]}]}";
            var sum = await takeAsync(host, datasource, query, ProbeExtraction.Function, "SUM", "MENGE");

            Assert.Equal(13m, Convert.ToDecimal(sum));
            // The PASSWD value given in the connection string must not appear in the displayed
            // ConnectionString.
            Assert.DoesNotContain("secret", (await host.Resolve<IDatasourceService>().GetDatasourceByIdAsync(datasource.DatasourceId)).ConnectionString);
            Assert.Equal("NOT_SUPPORTED", await connectivityAsync(host, datasource));
        }

        [Theory]
        [InlineData(DatasourceType.OleDb, DialectType.Mssql, "Provider=SQLOLEDB;Server=127.0.0.1;Database=shop;", "not supported on this platform")]
        [InlineData(DatasourceType.Teradata, DialectType.Teradata, "Data Source=127.0.0.1;User Id=tester;Password=secret;Connection Timeout=2;", "127.0.0.1")]
        public async Task ProbesOnDatasourcesThatNeedWindowsOrTheirServerEndInTheProvidersError(DatasourceType type, DialectType dialect, string connectionString, string error)
        {
            // Both features are granted so either datasource type passes the licence check at
            // creation.
            using var host = StartHost.Licensed(Feature.SQL_DATASOURCES, Feature.HABOOH_DATASOURCES);
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("remote", "", type, (int)dialect, connectionString);
            var test = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM orders", "SELECT 1");

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal(TestResultStatusEnum.Exception, (TestResultStatusEnum)result.StatusId);
            // pv.Exception is passed as the failure message, so a mismatch shows the actual
            // provider error.
            Assert.All(result.ProbeValues, pv => Assert.True(pv.Exception.Contains(error), pv.Exception));
        }

        [Fact]
        public async Task ATeradataDatasourceHidesItsPasswordAlsoWhenASpaceStandsBeforeTheEqualsSign()
        {
            using var host = StartHost.Licensed(Feature.HABOOH_DATASOURCES);
            // "Password =secret" puts a space before the equals sign, and the masking must still
            // catch the key.
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("remote", "", DatasourceType.Teradata, (int)DialectType.Teradata,
                "Data Source=127.0.0.1;User Id=tester;Password =secret;");

            Assert.DoesNotContain("secret", (await host.Resolve<IDatasourceService>().GetDatasourceByIdAsync(datasource.DatasourceId)).ConnectionString);
        }

        [Fact]
        public async Task AnOdbcDatasourceShowsAConnectionStringValueThatContainsAnEqualsSignWhole()
        {
            using var host = StartHost.Licensed();
            var datasource = await host.Resolve<IDatasourceService>().CreateDatasourceAsync("shop", "", DatasourceType.Odbc, (int)DialectType.Csv,
                "Driver=SQLite3;Database=file:shop.db?mode=ro;PWD=secret;");

            // The displayed string puts a space after each semicolon and masks PWD. Database keeps
            // the '=' inside "file:shop.db?mode=ro", so the value is not cut at its second equals
            // sign.
            Assert.Equal("Driver=SQLite3; Database=file:shop.db?mode=ro; PWD=*******;",
                (await host.Resolve<IDatasourceService>().GetDatasourceByIdAsync(datasource.DatasourceId)).ConnectionString);
        }

        [Fact]
        public async Task FromTheStartTheLicenceRefusesTheGatedDatasourceTypes()
        {
            using var host = new StartHost();
            var datasourceService = host.Resolve<IDatasourceService>();

            // A host without a licence refuses these four types with NotLicensedException. The
            // refusal happens before dialect 0 or the connection string "x" are looked at.
            foreach (var type in new[] { DatasourceType.OleDb, DatasourceType.Teradata, DatasourceType.Rest, DatasourceType.Sap })
                await Assert.ThrowsAsync<NotLicensedException>(() => datasourceService.CreateDatasourceAsync("gated " + type, "", type, 0, "x"));
            // ODBC is not gated, so the same unlicensed host creates it.
            Assert.NotNull(await datasourceService.CreateDatasourceAsync("odbc", "", DatasourceType.Odbc, (int)DialectType.Csv, "Driver=SQLite3;"));
        }

        /// <summary>
        /// Returns the code of the connectivity result, such as "OK", "EXCEPTION" or
        /// "NOT_SUPPORTED".
        /// </summary>
        private static async Task<string> connectivityAsync(StartHost host, Datasource datasource)
        {
            var command = new TestConnectivityCommand { DatasourceId = datasource.DatasourceId };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            return command.Result.Code;
        }

        /// <summary>
        /// This overload is for probe kinds that need no aggregate function or column, and passes
        /// null for both.
        /// </summary>
        private static async Task<object> takeAsync(StartHost host, Datasource datasource, string query, ProbeExtraction extraction, params (string name, object value)[] parameters)
        {
            return await takeAsync(host, datasource, query, extraction, null, null, parameters);
        }

        private static async Task<object> takeAsync(StartHost host, Datasource datasource, string query, ProbeExtraction extraction, string function, string column, params (string name, object value)[] parameters)
        {
            var testService = host.Resolve<ITestService>();
            // A GUID suffix gives each throwaway test its own name, so a test method can call
            // takeAsync several times on one host.
            var test = await testService.CreateTestAsync("probe " + Guid.NewGuid().ToString("n"), "", null, Given.MethodId(host, "ExactEqual"), "");
            var probe = await testService.CreateDynamicProbeAsync(test.TestId, "probe", "", datasource.DatasourceId, query, extraction, function, column, "id", null);
            foreach (var (name, value) in parameters)
            {
                // Each (name, value) pair is stored as a string parameter of instance 1. The tests
                // show this is where {{name}} placeholders in queries and paths get their values.
                await host.Resolve<IInstanceService>().SetInstanceParameterAsync(1, name, value, ParameterType.String, false);
            }

            var command = new TakeProbeTransientCommand { ProbeId = probe.Item1.ProbeId };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            // A failed probe leaves its error on the command. Rethrowing it lets the test fail on
            // that error and not on a null Result.
            if (command.Exception != null)
                throw command.Exception;
            return command.Result.TransientProbeValue;
        }

        /// <summary>
        /// A small HTTP server on 127.0.0.1 answering with the body the handler returns (404 for null).
        /// </summary>
        internal sealed class LoopbackHttpServer : IDisposable
        {
            /// <summary>
            /// One listener serves all requests. Dispose closes it, which ends the serving loop.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();

            public LoopbackHttpServer(Func<HttpListenerRequest, string> handler)
            {
                // The free-port trick from the database test is used here too: the port is taken
                // from a TcpListener on port 0, then released for HttpListener to bind.
                var socket = new TcpListener(IPAddress.Loopback, 0);
                socket.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
                socket.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // Requests are served one at a time on a background task for as long as the
                // listener is open.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        // Each request is recorded before the handler runs, so it appears in
                        // Requests even when the answer is 404.
                        Requests.Add(context.Request);
                        var body = handler(context.Request);
                        // A null body from the handler becomes a 404 with an empty body. Any other
                        // string is sent as a 200 JSON response.
                        context.Response.StatusCode = body == null ? 404 : 200;
                        context.Response.ContentType = "application/json";
                        var bytes = Encoding.UTF8.GetBytes(body ?? "");
                        await context.Response.OutputStream.WriteAsync(bytes);
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public List<HttpListenerRequest> Requests { get; } = new List<HttpListenerRequest>();

            public void Dispose() => listener.Close();
        }
    }
}
