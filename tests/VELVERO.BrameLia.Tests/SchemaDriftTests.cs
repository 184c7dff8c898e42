/*
 * Runs the SchemaDrift method against catalogs that the test sets on GivenSchemaProvider, which is
 * registered in the host keyed by the Textfile datasource type. SchemaDriftTestAsync builds the
 * host and a CSV datasource, then creates a SchemaDrift test whose parameters point at that
 * datasource with include pattern "*", and activates it. Each execution reads provider.Catalog as
 * it is at that moment, so the tests replace the catalog between executions to produce drift.
 * Drifts reads the drift list back from a result's XML payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Schema;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class SchemaDriftTests
    {
        /// <summary>
        /// Method parameter id under which the datasource id is stored as ValueNumeric.
        /// </summary>
        private static readonly Guid DatasourceParameter = new Guid("A15F2585-24E3-4D67-BC17-609F928C30B5");

        /// <summary>
        /// Method parameter id holding the include pattern, set to "*" below.
        /// </summary>
        private static readonly Guid IncludesParameter = new Guid("C912A6A1-D01D-4DBB-82A9-BA7C9002056F");

        /// <summary>
        /// The schema provider of the test's datasource type: hands out the catalog the test sets, or throws when it has none.
        /// </summary>
        private sealed class GivenSchemaProvider : ISchemaProvider
        {
            /// <summary>
            /// Set by the test between executions; when it is null, the next read throws.
            /// </summary>
            public Catalog Catalog { get; set; }

            public Task<Catalog> GetCatalogSchemaAsync(Datasource datasource, List<string> includes = null, List<string> excludes = null)
            {
                if (Catalog == null)
                {
                    throw new InvalidOperationException("the catalog cannot be read");
                }

                return Task.FromResult(Catalog);
            }
        }

        /// <summary>
        /// Fills the catalog, schema, table and full name of each given column in place, so a
        /// column object belongs to one table only; Table("orders", Column("id", ...)) gives the
        /// column shop.dbo.orders.id and the table shop.dbo.orders.
        /// </summary>
        private static Table Table(string name, params Column[] columns)
        {
            foreach (var column in columns)
            {
                column.Catalog = "shop";
                column.Schema = "dbo";
                column.Table = name;
                column.Fullname = $"shop.dbo.{name}.{column.Name}";
            }

            return new Table { Catalog = "shop", Schema = "dbo", Name = name, Fullname = $"shop.dbo.{name}", Columns = columns.ToList() };
        }

        private static Column Column(string name, int ordinal, string dataType, bool nullable)
        {
            return new Column { Name = name, Ordinal = ordinal, DataType = dataType, Nullable = nullable };
        }

        private static Catalog Catalog(params Table[] tables)
        {
            // Views is an empty list, not null, as the catalog has only tables.
            return new Catalog { Name = "shop", Tables = tables.ToList(), Views = new List<View>() };
        }

        private static async Task<(StartHost Host, GivenSchemaProvider Provider, Test Test)> SchemaDriftTestAsync()
        {
            var provider = new GivenSchemaProvider();
            var host = new StartHost(c =>
            {
                c.RegisterInstance(new TestLicensingContext()).As<ILicensingContext>();
                // Keyed by Textfile, the type of the CSV datasource made below, so the method
                // reads its schema from this provider.
                c.RegisterInstance(provider).Keyed<ISchemaProvider>(DatasourceType.Textfile);
            });
            var datasource = await Given.CsvDatasourceAsync(host, "shop", "id\n1\n", "id:INT32");
            var testService = host.Resolve<ITestService>();
            var test = await testService.CreateTestAsync("drift " + Guid.NewGuid().ToString("n"), "", null, Given.MethodId(host, "SchemaDrift"), "");
            await testService.SetParametersOfTestAsync(test.TestId, new List<TestParameter>
            {
                new TestParameter { MethodParameterId = DatasourceParameter, ValueNumeric = datasource.DatasourceId },
                new TestParameter { MethodParameterId = IncludesParameter, ValueString = "*" }
            });
            return (host, provider, await testService.ActivateTestAsync(test.TestId));
        }

        private static List<Drift> Drifts(TestResult result)
        {
            // The payload is deserialized as SchemaInfo, whose Drifts list holds the changes found
            // by that run.
            using var reader = result.PayloadXml.CreateReader();
            return ((SchemaInfo)new XmlSerializer(typeof(SchemaInfo)).Deserialize(reader)).Drifts;
        }

        [Fact]
        public async Task TheSecondRunReportsTheDriftsSinceTheFirstAndBecomesTheNextOnesBaseline()
        {
            var (host, provider, test) = await SchemaDriftTestAsync();
            using var _ = host;
            provider.Catalog = Catalog(
                Table("orders", Column("id", 1, "Integer32", false), Column("amount", 2, "Decimal", false)),
                Table("customers", Column("id", 1, "Integer32", false)));
            var first = await Given.ExecutionAsync(host, test.TestId);

            // In the second catalog, amount becomes Double and nullable, customers is gone and
            // shipments is new.
            provider.Catalog = Catalog(
                Table("orders", Column("id", 1, "Integer32", false), Column("amount", 2, "Double", true)),
                Table("shipments", Column("id", 1, "Integer32", false)));
            var second = await Given.ExecutionAsync(host, test.TestId);
            var third = await Given.ExecutionAsync(host, test.TestId);

            // The first and second runs both fail, told apart by message ids 101 and 102.
            Assert.Equal((TestResultStatusEnum.Failed, 101), ((TestResultStatusEnum)first.StatusId, first.MessageId));
            Assert.Equal((TestResultStatusEnum.Failed, 102), ((TestResultStatusEnum)second.StatusId, second.MessageId));
            // Each drift is flattened to "object drift fullname previous>new" and sorted, so table
            // drifts, which carry no values, end in a bare ">".
            var drifts = Drifts(second).Select(d => $"{d.ObjectType} {d.DriftType} {d.Fullname} {d.PreviousValue}>{d.NewValue}").OrderBy(d => d).ToArray();
            Assert.Equal(new[]
            {
                "Column DatatypeChange shop.dbo.orders.amount Decimal>Double",
                "Column NullableChange shop.dbo.orders.amount False>True",
                "Table Add shop.dbo.shipments >",
                "Table Remove shop.dbo.customers >"
            }, drifts);
            // The third run sees the same catalog as the second, so the second run's schema became
            // its baseline and nothing drifted.
            Assert.Equal(TestResultStatusEnum.Success, (TestResultStatusEnum)third.StatusId);
            Assert.Empty(Drifts(third));
        }

        [Fact]
        public async Task ASchemaThatCannotBeReadGivesAnErrorResult()
        {
            // provider.Catalog is never set here, so reading the schema throws and the run gives
            // an Error result with message id 100 and the exception text.
            var (host, _, test) = await SchemaDriftTestAsync();
            using var __ = host;

            var result = await Given.ExecutionAsync(host, test.TestId);

            Assert.Equal((TestResultStatusEnum.Error, 100), ((TestResultStatusEnum)result.StatusId, result.MessageId));
            Assert.Contains("the catalog cannot be read", result.Exception);
        }
    }
}
