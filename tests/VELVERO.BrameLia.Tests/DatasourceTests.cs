/*
 * Checks the lifecycle of datasources through IDatasourceService: create, update, read, list and
 * delete. The connection string is readable through ConnectionStringProtected but absent from the
 * encrypted bytes. Other tests check that an update to a new type keeps the given connection
 * string and replaces the dialect, and that the connectivity command succeeds even on a datasource
 * it cannot check.
 */
using System.Linq;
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
    public class DatasourceTests
    {
        [Fact]
        public async Task DatasourcesAreCreatedReadUpdatedListedAndDeletedWithTheirConnectionStringProtected()
        {
            // An unlicensed host is enough for CSV and text-file datasources.
            using var host = new StartHost();
            var datasourceService = host.Resolve<IDatasourceService>();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");
            // The update renames the CSV datasource, switches it to Textfile and gives it a
            // connection string holding a password.
            await datasourceService.UpdateDatasourceAsync(datasource.DatasourceId, "orders 2019", "renamed", DatasourceType.Textfile, (int)DialectType.Csv, "user=me;password=secret");

            var read = await datasourceService.GetDatasourceByIdAsync(datasource.DatasourceId);
            Assert.Equal("orders 2019", read.Name);
            Assert.Equal("user=me;password=secret", read.ConnectionStringProtected);
            // The encrypted bytes, read as ASCII, must not contain the password in plain text.
            Assert.DoesNotContain("secret", System.Text.Encoding.ASCII.GetString(read.ConnectionStringEncrypted));
            // The file name property set at creation survives the update.
            Assert.Equal(read.GetProperty("TEXTFILE.FILENAME"), datasource.GetProperty("TEXTFILE.FILENAME"));
            Assert.Equal(new[] { "orders 2019" }, (await datasourceService.GetAllDatasourcesAsync()).Select(d => d.Name));

            // A second datasource with the renamed name is refused with AlreadyExistsException.
            await Assert.ThrowsAsync<AlreadyExistsException>(() => Given.CsvDatasourceAsync(host, "orders 2019", "id\n1\n", "id:INT32"));
            Assert.True(await datasourceService.DeleteDatasourceAsync(datasource.DatasourceId));
            Assert.Empty(await datasourceService.GetAllDatasourcesAsync());
        }

        [Fact]
        public async Task AnUpdateKeepsTheConnectionStringGivenForANewTypeAndForcesItsDialect()
        {
            using var host = StartHost.Licensed(Feature.HABOOH_DATASOURCES);
            var datasourceService = host.Resolve<IDatasourceService>();
            var odbc = await Given.CsvDatasourceAsync(host, "odbc", "id\n1\n", "id:INT32");
            var teradata = await Given.CsvDatasourceAsync(host, "teradata", "id\n1\n", "id:INT32");

            await datasourceService.UpdateDatasourceAsync(odbc.DatasourceId, "odbc", "", DatasourceType.Odbc, (int)DialectType.Csv, "Driver=SQLite3;Database=orders.db;");
            await datasourceService.UpdateDatasourceAsync(teradata.DatasourceId, "teradata", "", DatasourceType.Teradata, (int)DialectType.Csv, "Data Source=127.0.0.1;");

            Assert.Equal("Driver=SQLite3;Database=orders.db;", (await datasourceService.GetDatasourceByIdAsync(odbc.DatasourceId)).ConnectionStringProtected);
            Assert.Equal((int)DialectType.Teradata, (await datasourceService.GetDatasourceByIdAsync(teradata.DatasourceId)).DialectId);
        }

        [Fact]
        public async Task TheConnectivityCommandReportsWhetherTheDatasourceCanBeChecked()
        {
            using var host = new StartHost();
            var datasource = await Given.CsvDatasourceAsync(host, "orders", "id\n1\n", "id:INT32");

            var command = new TestConnectivityCommand { DatasourceId = datasource.DatasourceId };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);

            // The command still ends Succeeded when the datasource cannot be checked. It reports
            // that through CanTestConnectivity = false and the code "NOT_SUPPORTED".
            Assert.Equal(CommandStatus.Succeeded, command.Status);
            Assert.False(command.Result.CanTestConnectivity);
            Assert.Equal("NOT_SUPPORTED", command.Result.Code);
        }
    }
}
