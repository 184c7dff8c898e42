/*
 * Reads the tables and views of an OLE DB datasource, with their columns, into a Catalog, keeping
 * only objects that pass an include/exclude filter with * wildcards. GetCatalogSchemaAsync
 * resolves its services from a child lifetime scope, gathers the global instance parameters,
 * impersonates for the datasource, fills the parameters into the connection string and opens the
 * connection. It then reads TABLE and VIEW rows of the Tables schema rowset, filters them through
 * isSelected, and attaches each Columns rowset row to the selected object whose full name it
 * matches. The finally block releases connection and impersonation even when a step throws.
 */
using Autofac;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Schema;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb
{
    /// <summary>
    /// Reads the catalog schema (tables, views and their columns) of an OLE DB datasource from the provider's schema rowsets.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.ISchemaProvider" />
    public class OleDbSchemaProvider : ISchemaProvider
    {
        /// <summary>
        /// The lifetime scope
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbSchemaProvider"/> class.
        /// </summary>
        /// <param name="lifetimeScope">The lifetime scope.</param>
        /// <param name="logger">The logger.</param>
        public OleDbSchemaProvider(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        /// <summary>
        /// Gets the catalog schema of the datasource: its tables and views whose names match one of the includes (all when none
        /// is given) and none of the excludes (* is a wildcard), each with its columns.
        /// </summary>
        /// <param name="datasource">The Datasource.</param>
        /// <param name="includes">The names of the objects to take.</param>
        /// <param name="excludes">The names of the objects to leave out.</param>
        /// <returns>Task&lt;Catalog&gt;.</returns>
        public async Task<Catalog> GetCatalogSchemaAsync(Datasource datasource, List<string> includes = null, List<string> excludes = null)
        {
            // Services resolved here belong to the child scope and are released when the using
            // block ends, after the catalog has been built.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var svcInstance = innerLifetimeScope.Resolve<IInstanceService>();
                var helper = innerLifetimeScope.Resolve<QueryHelper>();
                var datatypeConverter = innerLifetimeScope.ResolveKeyed<IDatatypeConverter>(DatasourceType.OleDb);

                var parameters = new Dictionary<string, object>();
                // Only parameters of the Global scope are used; they feed both the impersonation
                // and the connection-string substitution, and a name appearing twice would make
                // Dictionary.Add throw.
                foreach (var instanceParameter in await svcInstance.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                {
                    parameters.Add(instanceParameter.Name, svcInstance.GetInstanceParameterValue(instanceParameter));
                }

                Impersonation impersonationContext = null;
                OleDbConnection connection = null;
                try
                {
                    // Impersonation starts before the connection string is built and the
                    // connection opened, so opening runs under that context; it stays active until
                    // the finally block.
                    impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                    var connectionString = helper.ApplyConnectionstringParameters(datasource.ConnectionStringProtected, parameters);
                    connection = new OleDbConnection(connectionString);
                    await connection.OpenAsync();

                    logger.Debug("Reading the catalog schema of the datasource {DatasourceId} ({Database}).", datasource.DatasourceId, connection.Database);

                    var catalog = new Catalog
                    {
                        Name = connection.Database,
                        Tables = new List<Table>(),
                        Views = new List<View>()
                    };

                    // The four restrictions of the Tables rowset are catalog, schema, table name
                    // and type; only the type is set, so TABLE rows of every schema come back.
                    var tableRows = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                    foreach (DataRow row in tableRows.Rows)
                    {
                        var table = new Table
                        {
                            Catalog = getString(row, "TABLE_CATALOG"),
                            Schema = getString(row, "TABLE_SCHEMA"),
                            Name = getString(row, "TABLE_NAME"),
                            Columns = new List<Column>()
                        };
                        // joinName drops empty parts, so a row without catalog yields e.g.
                        // "dbo.Orders" and one with catalog "Shop" yields "Shop.dbo.Orders"; this
                        // full name is the key that column rows are matched against later.
                        table.Fullname = joinName(table.Catalog, table.Schema, table.Name);
                        // The filter sees schema and name only, never the catalog.
                        if (isSelected(table.Schema, table.Name, includes, excludes))
                        {
                            catalog.Tables.Add(table);
                        }
                    }

                    // Views are read with the same restriction set to VIEW and kept in their own
                    // list.
                    var viewRows = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "VIEW" });
                    foreach (DataRow row in viewRows.Rows)
                    {
                        var view = new View
                        {
                            Catalog = getString(row, "TABLE_CATALOG"),
                            Schema = getString(row, "TABLE_SCHEMA"),
                            Name = getString(row, "TABLE_NAME"),
                            Columns = new List<Column>()
                        };
                        view.Fullname = joinName(view.Catalog, view.Schema, view.Name);
                        if (isSelected(view.Schema, view.Name, includes, excludes))
                        {
                            catalog.Views.Add(view);
                        }
                    }

                    // Keys are compared ordinally, so a column row is attached only if its
                    // TableFullname equals the Fullname built above exactly; each full name must
                    // occur once, since ToDictionary throws on a repeated key.
                    var tables = catalog.Tables.ToDictionary(t => t.Fullname, StringComparer.Ordinal);
                    var views = catalog.Views.ToDictionary(v => v.Fullname, StringComparer.Ordinal);

                    // No restrictions, so columns of every object arrive, including filtered-out
                    // objects and other object types; the lookup below discards those.
                    var columnRows = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, null);
                    foreach (DataRow row in columnRows.Rows)
                    {
                        // A missing ORDINAL_POSITION becomes 0 and a DBNull IS_NULLABLE counts as
                        // not nullable; length, precision and scale stay null when the provider
                        // leaves them empty.
                        var columnInfo = new ColumnInfo
                        {
                            Catalog = getString(row, "TABLE_CATALOG"),
                            Schema = getString(row, "TABLE_SCHEMA"),
                            Table = getString(row, "TABLE_NAME"),
                            Column = getString(row, "COLUMN_NAME"),
                            Ordinal = getInt(row, "ORDINAL_POSITION") ?? 0,
                            Nullable = row["IS_NULLABLE"] != DBNull.Value && Convert.ToBoolean(row["IS_NULLABLE"]),
                            Datatype = getString(row, "DATA_TYPE"),
                            Length = getInt(row, "CHARACTER_MAXIMUM_LENGTH"),
                            Precision = getInt(row, "NUMERIC_PRECISION"),
                            Scale = getInt(row, "NUMERIC_SCALE"),
                            DateTimePrecision = getInt(row, "DATETIME_PRECISION"),
                            Items = row.ItemArray
                        };

                        // Tables are tried first and views only when no table matches; a row
                        // matching neither is skipped.
                        var isTable = tables.TryGetValue(columnInfo.TableFullname, out var table);
                        View view = null;
                        if (!isTable && !views.TryGetValue(columnInfo.TableFullname, out view))
                        {
                            continue;
                        }

                        // Exactly one of Table and View is set, to the owning object's name; the
                        // provider's DATA_TYPE text is mapped to a generic type by the converter
                        // resolved for DatasourceType.OleDb.
                        var column = new Column
                        {
                            Name = columnInfo.Column,
                            Fullname = columnInfo.ColumnFullname,
                            Catalog = columnInfo.Catalog,
                            Schema = columnInfo.Schema,
                            Table = isTable ? columnInfo.Table : null,
                            View = isTable ? null : columnInfo.Table,
                            Ordinal = columnInfo.Ordinal,
                            Nullable = columnInfo.Nullable,
                            Length = columnInfo.Length,
                            Precision = columnInfo.Precision,
                            Scale = columnInfo.Scale,
                            DataType = datatypeConverter.MapToGeneric(columnInfo.Datatype).ToString()
                        };

                        (isTable ? table.Columns : view.Columns).Add(column);
                    }

                    logger.Debug("The catalog {Catalog} holds {TableCount} table(s) and {ViewCount} view(s) to compare.", catalog.Name, catalog.Tables.Count, catalog.Views.Count);

                    return catalog;
                }
                finally
                {
                    // Close is only called on an open connection, while Dispose also covers a
                    // connection whose OpenAsync failed; impersonation ends last, after the
                    // connection opened under it is released.
                    if (connection != null && connection.State == ConnectionState.Open)
                        connection.Close();

                    connection?.Dispose();
                    impersonationContext?.Dispose();
                }
            }
        }

        /// <summary>
        /// Tells whether an object is taken: its name (with or without schema) matches an include, or no include is given,
        /// and it matches no exclude.
        /// </summary>
        private static bool isSelected(string schema, string name, List<string> includes, List<string> excludes)
        {
            // Each object is tried under its bare name and as schema.name, e.g. "Orders" and
            // "dbo.Orders", so a filter may be written either way; without a schema both entries
            // equal the name.
            var names = new[] { name, joinName(schema, name) };

            // A null include list, or one holding only blank entries, takes every object.
            var included = includes == null || !includes.Any(f => !string.IsNullOrWhiteSpace(f))
                || includes.Any(f => names.Any(n => matches(n, f)));
            // Excludes win over includes: an object matching both is left out.
            var excluded = excludes != null && excludes.Any(f => names.Any(n => matches(n, f)));

            return included && !excluded;
        }

        private static bool matches(string name, string filter)
        {
            // Blank filters match nothing, so they never exclude and, inside a non-blank include
            // list, never include.
            if (string.IsNullOrWhiteSpace(filter))
                return false;

            // The filter is trimmed, regex-escaped and anchored, with each escaped * turned into
            // .*, e.g. "dbo.Sales*" becomes ^dbo\.Sales.*$ and matches "DBO.SalesOrder" because
            // case is ignored; every other character matches literally.
            var pattern = "^" + Regex.Escape(filter.Trim()).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase);
        }

        private static string joinName(params string[] tokens)
        {
            return string.Join(".", tokens.Where(tk => !string.IsNullOrWhiteSpace(tk)));
        }

        private static string getString(DataRow row, string column)
        {
            var value = row[column];
            // Non-null cells become their invariant-culture text, so numbers are converted without
            // locale effects.
            return value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int? getInt(DataRow row, string column)
        {
            var value = row[column];
            if (value == DBNull.Value)
                return null;

            // Values are read as 64-bit and capped at int.MaxValue, e.g. 4294967295 becomes
            // 2147483647, so a very large reported size doesn't overflow the cast.
            return (int)Math.Min(Convert.ToInt64(value, CultureInfo.InvariantCulture), int.MaxValue);
        }
    }
}
