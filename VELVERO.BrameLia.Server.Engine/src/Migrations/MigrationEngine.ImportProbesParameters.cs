/*
 * Synchronises probes and test parameters from an imported TestModel into the database, as two
 * steps that the transactional import runs after datasources and tests. Both steps split entities
 * into new, missing and existing sets, then issue raw SQL on the connection of the shared
 * DbTransaction. A probe is stored as a base row in dbo.Probes plus a detail row in
 * dbo.Probes_Static or dbo.Probes_Dynamic, chosen by the model subtype, and is soft-deleted across
 * all three tables. Parameters are plain rows that are inserted, updated or hard-deleted. The
 * TestId written for a probe or parameter comes from the model test whose list contains it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using Microsoft.EntityFrameworkCore.Storage;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Probe step. When a parent test cannot be found it throws a plain Exception, which makes
        /// the caller roll back the whole import.
        /// </summary>
        private async Task importProbesAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();
            this.logger.Information("Importing probes.");

            var newItems = this.getNewProbes(model, domainContext, true);
            var missingItems = this.getMissingProbes(model, domainContext, true);
            var existingItems = this.getExistingProbes(model, domainContext, true);

            /** ADD NEW ITEMS */
            foreach (var newItem in newItems)
            {
                this.logger.Verbose("Adding the probe {Id}.", newItem.Id);

                //first let's look for the parent test object for the probe
                var parentTest = model.Tests.FirstOrDefault(t => t.Probes.Any(p => p.Id.Equals(newItem.Id)));
                // The parent is the first model test whose Probes list contains this id, so if one
                // probe id appears under two tests, the first one wins. A probe listed under no
                // test aborts the import here.
                if (parentTest == null)
                {
                    throw new Exception($"Cannot find the parent test of the probe {newItem.Id} in the testpackage!");
                }

                // The base row is written first, keeping the package's ProbeId, so that the detail
                // row inserted below can use the same ProbeId.
                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "INSERT INTO dbo.Probes " +
                                      "(ProbeId, Number, Type, TestId, Description, IsActive, IsDeleted, CreatedAt, DeletedAt, Name, GlobalId) " +
                                      "VALUES " +
                                      "(@ProbeId, @Number, @Type, @TestId, @Description, @IsActive, 0, @CreatedAt, NULL, @Name, @GlobalId)";

                command.UseIdentityInsert("dbo.Probes");

                command.Parameters.AddWithValue(command, "ProbeId", newItem.Id);
                command.Parameters.AddWithValue(command, "Number", newItem.Number);
                command.Parameters.AddWithValue(command, "Type", newItem.Type);
                command.Parameters.AddWithValue(command, "TestId", parentTest.Id);
                command.Parameters.AddWithValueNullable(command, "Description", newItem.Description);
                command.Parameters.AddWithValue(command, "IsActive", newItem.IsActive);
                command.Parameters.AddWithValue(command, "CreatedAt", newItem.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "Name", newItem.Name);
                command.Parameters.AddWithValueNullable(command, "GlobalId", newItem.GlobalId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();

                // The detail row depends on the runtime type: a StaticProbe gets a Probes_Static
                // row with its fixed value columns, and a DynamicProbe gets a Probes_Dynamic row
                // with its query settings. A probe of any other type gets only the base row.
                if (newItem is Domain.Model.V200.StaticProbe)
                {
                    var sprobe = (Domain.Model.V200.StaticProbe)newItem;
                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    command.CommandText = "INSERT INTO dbo.Probes_Static " +
                                          "(ProbeId, ValueString, ValueBoolean, ValueNumeric, ValueDateTime, IsDeleted, DeletedAt) " +
                                          "VALUES " +
                                          "(@ProbeId, @ValueString, @ValueBoolean, @ValueNumeric, @ValueDateTime, 0, NULL)";
                    // The detail row reuses the base ProbeId as its key, and its own delete flags
                    // start at 0 and NULL.
                    command.Parameters.AddWithValue(command, "ProbeId", newItem.Id);
                    command.Parameters.AddWithValueNullable(command, "ValueString", sprobe.ValueString);
                    command.Parameters.AddWithValueNullable(command, "ValueBoolean", sprobe.ValueBoolean);
                    command.Parameters.AddWithValueNullable(command, "ValueNumeric", sprobe.ValueNumeric);
                    command.Parameters.AddWithValueNullable(command, "ValueDateTime", sprobe.ValueDateTime);
                    await command.ExecuteNonQueryAsync();
                    command.Dispose();

                }
                else if (newItem is Domain.Model.V200.DynamicProbe)
                {
                    var dprobe = (Domain.Model.V200.DynamicProbe)newItem;
                    //insert into Probes_Dynamic
                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    // [Function] and [Column] are bracketed because both are reserved words in
                    // T-SQL; the parameter for the latter is named @Col.
                    command.CommandText = "INSERT INTO dbo.Probes_Dynamic " +
                                          "(ProbeId, DatasourceId, Query, QueryTimeout, Extraction, [Function], [Column], Filter, IdentityColumn, IsDeleted, DeletedAt) " +
                                          "VALUES " +
                                          "(@ProbeId, @DatasourceId, @Query, @QueryTimeout, @Extraction, @Function, @Col, @Filter, @IdentityColumn, 0, NULL)";
                    command.Parameters.AddWithValue(command, "ProbeId", dprobe.Id);
                    command.Parameters.AddWithValue(command, "DatasourceId", dprobe.DatasourceId);
                    command.Parameters.AddWithValue(command, "Query", dprobe.Query);
                    command.Parameters.AddWithValue(command, "QueryTimeout", dprobe.QueryTimeout);
                    command.Parameters.AddWithValueNullable(command, "Extraction", dprobe.Extraction);
                    command.Parameters.AddWithValueNullable(command, "Function", dprobe.Function);
                    command.Parameters.AddWithValueNullable(command, "Col", dprobe.Column);
                    command.Parameters.AddWithValueNullable(command, "Filter", dprobe.Filter);
                    command.Parameters.AddWithValueNullable(command, "IdentityColumn", dprobe.IdentityColumn);
                    await command.ExecuteNonQueryAsync();
                    command.Dispose();
                }

            }

            /** DELETE MISSING ITEMS - SET AS DELETED */

            foreach (var missingItem in missingItems.Where(mi => mi.IsDeleted == false))
            {
                // Probes already soft-deleted are skipped by the filter above. For the rest, the
                // base row and both detail tables are flagged, because this loop does not check
                // which detail table holds the probe. The update against a table with no matching
                // row affects zero rows and raises no error.
                this.logger.Verbose("Setting the probe {ProbeId} as deleted.", missingItem.ProbeId);
                //set missing items as deleted
                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "UPDATE dbo.Probes SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ProbeId = @ProbeId";
                command.Parameters.AddWithValue(command, "ProbeId", missingItem.ProbeId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();

                //set static / dynamic details as deleted if it has
                command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "UPDATE dbo.Probes_Static SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ProbeId = @ProbeId";
                command.Parameters.AddWithValue(command, "ProbeId", missingItem.ProbeId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();

                command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "UPDATE dbo.Probes_Dynamic SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ProbeId = @ProbeId";
                command.Parameters.AddWithValue(command, "ProbeId", missingItem.ProbeId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();
            }

            /** UPDATE EXISTING ITEMS */

            foreach (var existingItem in existingItems)
            {
                // The parent test is searched with the stored ProbeId, and its id replaces the
                // stored TestId, so a probe that the package lists under another test moves to
                // that test. If no test lists the probe, the import is aborted, as for new probes.
                this.logger.Verbose("Updating the probe {ProbeId}.", existingItem.Item2.ProbeId);
                //first let's look for the parent test object for the probe
                var parentTest = model.Tests.FirstOrDefault(t => t.Probes.Any(p => p.Id.Equals(existingItem.Item2.ProbeId)));
                if (parentTest == null)
                {
                    throw new Exception($"Cannot find the parent test of the probe {existingItem.Item2.ProbeId} in the testpackage!");
                }

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // Overwrites all base columns, including CreatedAt, and clears IsDeleted and
                // DeletedAt, which revives a probe that the package lists again.
                command.CommandText = "UPDATE dbo.Probes " +
                                      "SET " +
                                      " Type          = @Type " +
                                      ",Number        = @Number " +
                                      ",TestId        = @TestId " +
                                      ",Description   = @Description " +
                                      ",IsActive      = @IsActive " +
                                      ",IsDeleted     = 0 " +
                                      ",CreatedAt     = @CreatedAt " +
                                      ",DeletedAt     = NULL " +
                                      ",Name          = @Name " +
                                      ",GlobalId      = @GlobalId " +
                                      "WHERE ProbeId = @ProbeId";
                // The key comes from the stored row (Item2) and the values from the package entry
                // (Item1).
                command.Parameters.AddWithValue(command, "ProbeId", existingItem.Item2.ProbeId);
                command.Parameters.AddWithValue(command, "Type", existingItem.Item1.Type);
                command.Parameters.AddWithValue(command, "Number", existingItem.Item1.Number);
                command.Parameters.AddWithValue(command, "TestId", parentTest.Id);
                command.Parameters.AddWithValueNullable(command, "Description", existingItem.Item1.Description);
                command.Parameters.AddWithValue(command, "IsActive", existingItem.Item1.IsActive);
                command.Parameters.AddWithValue(command, "CreatedAt", existingItem.Item1.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "Name", existingItem.Item1.Name);
                command.Parameters.AddWithValueNullable(command, "GlobalId", existingItem.Item1.GlobalId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();

                // The detail row matching the package subtype is updated in place by ProbeId, and
                // its delete flags are reset, undoing a soft delete from an earlier import. An
                // UPDATE that finds no row for this ProbeId changes nothing and creates no row.
                if (existingItem.Item1 is Domain.Model.V200.StaticProbe)
                {
                    var sprobe = existingItem.Item1 as Domain.Model.V200.StaticProbe;
                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    command.CommandText = "UPDATE dbo.Probes_Static " +
                                          "SET " +
                                          " ValueString   = @ValueString " +
                                          ",ValueBoolean  = @ValueBoolean " +
                                          ",ValueNumeric  = @ValueNumeric " +
                                          ",ValueDateTime = @ValueDateTime " +
                                          ",IsDeleted     = 0 " +
                                          ",DeletedAt     = NULL " +
                                          "WHERE ProbeId = @ProbeId";

                    command.Parameters.AddWithValue(command, "ProbeId", sprobe.Id);
                    command.Parameters.AddWithValueNullable(command, "ValueString", sprobe.ValueString);
                    command.Parameters.AddWithValueNullable(command, "ValueBoolean", sprobe.ValueBoolean);
                    command.Parameters.AddWithValueNullable(command, "ValueNumeric", sprobe.ValueNumeric);
                    command.Parameters.AddWithValueNullable(command, "ValueDateTime", sprobe.ValueDateTime);
                    await command.ExecuteNonQueryAsync();
                    command.Dispose();
                }
                else if (existingItem.Item1 is Domain.Model.V200.DynamicProbe)
                {
                    var dprobe = existingItem.Item1 as Domain.Model.V200.DynamicProbe;

                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    command.CommandText = "UPDATE dbo.Probes_Dynamic " +
                                          "SET " +
                                          " DatasourceId   = @DatasourceId " +
                                          ",Query          = @Query " +
                                          ",QueryTimeout   = @QueryTimeout " +
                                          ",Extraction     = @Extraction " +
                                          ",[Function]     = @Function " +
                                          ",[Column]       = @Col " +
                                          ",Filter         = @Filter " +
                                          ",IdentityColumn = @IdentityColumn " +
                                          ",IsDeleted      = 0 " +
                                          ",DeletedAt      = NULL " +
                                          "WHERE ProbeId = @ProbeId";

                    command.Parameters.AddWithValue(command, "ProbeId", dprobe.Id);
                    command.Parameters.AddWithValue(command, "DatasourceId", dprobe.DatasourceId);
                    command.Parameters.AddWithValue(command, "Query", dprobe.Query);
                    command.Parameters.AddWithValue(command, "QueryTimeout", dprobe.QueryTimeout);
                    command.Parameters.AddWithValueNullable(command, "Extraction", dprobe.Extraction);
                    command.Parameters.AddWithValueNullable(command, "Function", dprobe.Function);
                    command.Parameters.AddWithValueNullable(command, "Col", dprobe.Column);
                    command.Parameters.AddWithValueNullable(command, "Filter", dprobe.Filter);
                    command.Parameters.AddWithValueNullable(command, "IdentityColumn", dprobe.IdentityColumn);
                    await command.ExecuteNonQueryAsync();
                    command.Dispose();
                }

            }

            this.logger.Information("Probes imported.");
        }

        /// <summary>
        /// Parameter step. Unlike the datasource, test and probe steps, the lookup helpers are
        /// called without a third argument. Missing parameters are physically deleted rather than
        /// flagged.
        /// </summary>
        private async Task importParametersAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();
            this.logger.Information("Importing parameters.");

            var newItems = this.getNewParameters(model, domainContext);
            var missingItems = this.getMissingParameters(model, domainContext);
            var existingItems = this.getExistingParameters(model, domainContext);

            /** ADD NEW ITEMS */
            foreach (var newItem in newItems)
            {
                this.logger.Verbose("Adding the parameter {Id}.", newItem.Id);

                //first let's look for the parent test object for the parameter
                var parentTest = model.Tests.FirstOrDefault(t => t.Parameters.Any(p => p.Id.Equals(newItem.Id)));
                // Parent lookup works as for probes: the first model test listing this parameter
                // id is used, and if none lists it the import aborts and rolls back.
                if (parentTest == null)
                {
                    throw new Exception($"Cannot find the parent test of the parameter {newItem.Id} in the testpackage!");
                }

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // The row keeps the package's ParameterId, and TestId comes from the parent found
                // above rather than from the parameter entry.
                command.CommandText = "INSERT INTO dbo.Parameters " +
                                      "(ParameterId, MethodParameterId, TestId, ValueNumeric, ValueString) " +
                                      "VALUES " +
                                      "(@ParameterId, @MethodParameterId, @TestId, @ValueNumeric, @ValueString)";

                command.UseIdentityInsert("dbo.Parameters");

                command.Parameters.AddWithValue(command, "ParameterId", newItem.Id);
                command.Parameters.AddWithValue(command, "MethodParameterId", newItem.MethodParameterId);
                command.Parameters.AddWithValue(command, "TestId", parentTest.Id);
                command.Parameters.AddWithValueNullable(command, "ValueNumeric", newItem.ValueNumeric);
                command.Parameters.AddWithValueNullable(command, "ValueString", newItem.ValueString);
                await command.ExecuteNonQueryAsync();
                command.Dispose();
            }

            /** DELETE MISSING ITEMS*/

            foreach (var missingItem in missingItems)
            {
                this.logger.Verbose("Deleting the parameter {ParameterId}.", missingItem.ParameterId);
                //delete missing ITEMS
                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // A physical delete: these statements use no IsDeleted column for parameters, so
                // only a rollback of the surrounding transaction can bring the row back.
                command.CommandText = "DELETE dbo.Parameters WHERE ParameterId = @ParameterId";
                command.Parameters.AddWithValue(command, "ParameterId", missingItem.ParameterId);
                await command.ExecuteNonQueryAsync();
                command.Dispose();
            }

            /** UPDATE EXISTING ITEMS */

            foreach (var existingItem in existingItems)
            {
                this.logger.Verbose("Updating the parameter {ParameterId}.", existingItem.Item2.ParameterId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "UPDATE dbo.Parameters " +
                                      "SET " +
                                      " MethodParameterId = @MethodParameterId " +
                                      ",TestId            = @TestId " +
                                      ",ValueNumeric      = @ValueNumeric " +
                                      ",ValueString       = @ValueString " +
                                      "WHERE ParameterId = @ParameterId";
                command.Parameters.AddWithValue(command, "ParameterId", existingItem.Item2.ParameterId);
                command.Parameters.AddWithValue(command, "MethodParameterId", existingItem.Item1.MethodParameterId);
                // Unlike the insert path, a missing parent is not fatal here: if no model test
                // lists the parameter, the ?? keeps the stored TestId. Example: with stored TestId
                // 5, a package listing the parameter under test 8 gives 8, and a package listing
                // it under no test keeps 5.
                command.Parameters.AddWithValue(command, "TestId", model.Tests.FirstOrDefault(t => t.Parameters.Any(p => p.Id.Equals(existingItem.Item1.Id)))?.Id ?? existingItem.Item2.TestId);
                command.Parameters.AddWithValueNullable(command, "ValueNumeric", existingItem.Item1.ValueNumeric);
                command.Parameters.AddWithValueNullable(command, "ValueString", existingItem.Item1.ValueString);
                await command.ExecuteNonQueryAsync();
                command.Dispose();
            }

            this.logger.Information("Parameters imported.");
        }
    }
}
