/*
 * Imports a JSON test package into the database inside one ReadCommitted transaction, using a
 * DomainContext resolved from a child Autofac scope. ImportAsync parses the package into a
 * TestModel and runs the per-entity import steps in a fixed order. Every step gets the same
 * transaction and context, and the commit comes only after the last step returns; any exception
 * rolls everything back and is rethrown. Each step sorts entities into new, missing and existing
 * sets by matching model ids against stored ids. It then issues raw SQL on the transaction's
 * connection: inserts that keep the package's own ids, soft deletes for rows the package no longer
 * lists, and full overwrites for rows present in both.
 */
using Autofac;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using VELVERO.BrameLia.Server.Engine.Factories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Returns the model's parameter list items that have no stored counterpart. Items from
        /// every list are flattened, and each is left-joined by Id against the loaded rows'
        /// ParameterListItemId. DefaultIfEmpty yields null where nothing matches, and those are the
        /// items kept. With includeDeleted false, rows with IsDeleted set are filtered out first,
        /// so a model item whose only match is soft-deleted counts as new. Example: model ids {1,
        /// 2, 3} and stored {2, 3, 4} give {1}; a model id listed twice is returned twice.
        /// </summary>
        private List<Domain.Model.V200.ParameterListItem> getNewParameterListItems(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from plitem_model in model.ParameterLists.SelectMany(pl => pl.Items)
                    from plitem_ctxt in domainContext.ParameterListItems.Where(p => includeDeleted || p.IsDeleted == false).ToList().Where(p => plitem_model.Id == p.ParameterListItemId).DefaultIfEmpty()
                    select new { pModel = plitem_model, pCtxt = plitem_ctxt }).
                Where(a => a.pCtxt == null).Select(a => a.pModel).ToList();
        }
        /// <summary>
        /// Mirror of the previous helper: returns stored rows whose ParameterListItemId matches no
        /// item in any of the model's lists. It uses the same left-join-and-keep-null pattern, so
        /// model {1, 2, 3} against stored {2, 3, 4} gives the row with id 4. includeDeleted decides
        /// whether soft-deleted rows can appear in the result.
        /// </summary>
        private List<Domain.ParameterListItem> getMissingParameterListItems(TestModel model, DomainContext domainContext, bool includeDeleted = false)
        {
            return (from plitem_ctxt in domainContext.ParameterListItems.Where(p => includeDeleted || p.IsDeleted == false).ToList()
                    from plitem_model in model.ParameterLists.SelectMany(pl => pl.Items).Where(p => plitem_ctxt.ParameterListItemId == p.Id).DefaultIfEmpty()
                    select new { pCtxt = plitem_ctxt, pModel = plitem_model }).
                Where(a => a.pModel == null).Select(a => a.pCtxt).ToList();
        }

        /// <summary>
        /// Parses json and writes its contents in one transaction. A null options argument is
        /// replaced by ImportOptions.Default before being passed to every step. Nothing is
        /// returned: success is the absence of an exception, and on failure inside the transaction
        /// all writes are rolled back.
        /// </summary>
        public async Task ImportAsync(string json, ImportOptions options = null)
        {
            // A child scope is opened for each import and disposed at the end of this call,
            // together with what it created for this import.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();

                if (null == options)
                {
                    options = ImportOptions.Default;
                }

                // Parsing runs before both try blocks, so a package that fails to parse throws
                // before any transaction is opened and without the error log entries below. The
                // as-cast leaves model null if the factory returns some other type.
                var model = await TestModelFactory.GetTestModelFromJsonAsync(json) as TestModel;
                try
                {
                    // A single transaction is shared by every step; each step binds its commands
                    // to the underlying DbTransaction, so all writes commit or roll back together.
                    using (var cpTransaction = domainContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // Order matters: datasources and tests are written before probes,
                            // whose rows carry a TestId and, for dynamic probes, a DatasourceId;
                            // parameters also carry a TestId. Moving a step earlier could make its
                            // rows refer to rows not yet written in this transaction.
                            await importDatasourcesAsync(model, options, cpTransaction, domainContext);

                            await importTestsAsync(model, options, cpTransaction, domainContext);

                            await importProbesAsync(model, options, cpTransaction, domainContext);

                            await importParametersAsync(model, options, cpTransaction, domainContext);

                            await importTestRulesAsync(model, options, cpTransaction, domainContext);

                            await importSuitesAsync(model, options, cpTransaction, domainContext);

                            await importSnippetsAsync(model, options, cpTransaction, domainContext);

                            await importScriptMethodsAsync(model, options, cpTransaction, domainContext);

                            await importParameterListsAsync(model, options, cpTransaction, domainContext);

                            await importParameterListFieldsAsync(model, options, cpTransaction, domainContext);

                            await importParameterListItemsAsync(model, options, cpTransaction, domainContext);

                            logger.Debug("Committing the import transaction.");
                            // Reached only after every step has completed without throwing.
                            cpTransaction.Commit();

                            logger.Information("Import successfully done.");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "An exception occured during the import-process. The transaction will be rolled back!");
                            // Undoes every step's writes, then rethrows the same exception so the
                            // outer handler and the caller still see it.
                            cpTransaction.Rollback();
                            logger.Information("The import was rolled back.");
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also catches failures of BeginTransaction itself, which the inner handler
                    // does not cover; an exception that already went through the rollback path is
                    // logged a second time here before it propagates.
                    logger.Error(ex, "An exception occured during the import-process!");
                    throw;

                }
            }

        }

        /// <summary>
        /// Synchronises dbo.Datasources with the package in three passes: insert new, soft-delete
        /// missing, overwrite existing. true is passed as the last argument to the three lookup
        /// helpers; in the ParameterListItem helpers above, that value lets soft-deleted rows take
        /// part in the matching.
        /// </summary>
        private async Task importDatasourcesAsync(TestModel model, ImportOptions options, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            logger.Information("Importing datasources.");


            var newItems = getNewDatasources(model, domainContext, true);
            var missingItems = getMissingDatasources(model, domainContext, true);
            var existingItems = getExistingDatasources(model, domainContext, true);

            foreach (var newItem in newItems)
            {

                logger.Verbose("Adding the datasource {Id}.", newItem.Id);
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                // The row keeps the package's DatasourceId rather than a generated one, and
                // IsDeleted is written as 0 for every new row.
                cmd.CommandText = $@"INSERT INTO dbo.Datasources (DatasourceId, Name, Description, Type, DialectId, IsDeleted, ConnectionString, ConfigurationXml, GlobalId) 
VALUES (@DatasourceId, @Name, @Description, @Type, @DialectId, 0, @ConnectionString, @ConfigurationXml, @GlobalId)";

                cmd.UseIdentityInsert("dbo.Datasources");
                cmd.Parameters.AddWithValue(cmd, "DatasourceId", newItem.Id);
                cmd.Parameters.AddWithValue(cmd, "Name", newItem.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", newItem.Description);
                cmd.Parameters.AddWithValue(cmd, "Type", newItem.TypeString);
                cmd.Parameters.AddWithValue(cmd, "DialectId", newItem.DialectId);
                cmd.Parameters.AddWithValueNullable(cmd, "ConnectionString", newItem.ConnectionString);
                cmd.Parameters.AddWithValueNullable(cmd, "ConfigurationXml", newItem.ConfigurationXml);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", newItem.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }

            // Rows already flagged deleted are skipped, so only live rows absent from the package
            // get IsDeleted=1; nothing is physically removed.
            foreach (var missingItem in missingItems.Where(mi => mi.IsDeleted == false))
            {
                logger.Verbose("Setting the datasource {DatasourceId} as deleted.", missingItem.DatasourceId);
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                cmd.CommandText = $@"UPDATE dbo.Datasources SET IsDeleted=1 WHERE DatasourceId = @DatasourceId";

                cmd.Parameters.AddWithValue(cmd, "DatasourceId", missingItem.DatasourceId);
                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var existingItem in existingItems)
            {
                // existingItem pairs the package entry (Item1, the source of every new value) with
                // the stored row (Item2, the source of the key).
                logger.Verbose("Updating the datasource {DatasourceId}.", existingItem.Item2.DatasourceId);
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                // Every column is overwritten from the package and IsDeleted is reset to 0, so a
                // soft-deleted datasource that reappears in the package is revived here.
                cmd.CommandText = $@"UPDATE dbo.Datasources SET  Name              = @Name 
                                                               , Description       = @Description 
                                                               , Type              = @Type 
                                                               , DialectId         = @DialectId 
                                                               , IsDeleted         = 0 
                                                               , ConnectionString  = @ConnectionString 
                                                               , ConfigurationXml  = @ConfigurationXml 
                                                               , GlobalId          = @GlobalId
                                    WHERE DatasourceId = @DatasourceId";


                cmd.Parameters.AddWithValue(cmd, "DatasourceId", existingItem.Item2.DatasourceId);
                cmd.Parameters.AddWithValue(cmd, "Name", existingItem.Item1.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", existingItem.Item1.Description);
                cmd.Parameters.AddWithValue(cmd, "Type", existingItem.Item1.TypeString);
                cmd.Parameters.AddWithValue(cmd, "DialectId", existingItem.Item1.DialectId);
                cmd.Parameters.AddWithValueNullable(cmd, "ConnectionString", existingItem.Item1.ConnectionString);
                cmd.Parameters.AddWithValueNullable(cmd, "ConfigurationXml", existingItem.Item1.ConfigurationXml);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", existingItem.Item1.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }
            logger.Information("Datasources imported.");
        }

        /// <summary>
        /// Same three-pass synchronisation for dbo.Tests, except that soft deletes also stamp
        /// DeletedAt.
        /// </summary>
        private async Task importTestsAsync(TestModel model, ImportOptions options, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            logger.Information("Importing tests.");


            var newItems = getNewTests(model, domainContext, true);
            var missingItems = getMissingTests(model, domainContext, true);
            var existingItems = getExistingTests(model, domainContext, true);

            foreach (var newItem in newItems)
            {

                logger.Verbose("Adding the test {Id}.", newItem.Id);

                // The model holds IssueProcessing as a number. Casting it to
                // Domain.IssueProcessingMode and upper-casing gives the member name in capitals,
                // so a member Abc would be written as "ABC". A number with no matching member is
                // written as its digits, such as "7".
                var issueProcessingString = ((Domain.IssueProcessingMode)newItem.IssueProcessing).ToString().ToUpper();
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                // ISNULL(@Tags, '') stores an empty string when the package has no tags, and
                // DeletedAt is NULL for every new test.
                cmd.CommandText = $@"INSERT INTO dbo.Tests (TestId, Name, Description, IsActive, IsDeleted, CreatedAt, DeletedAt, MethodId, ControlScript, Tags, Status, IssueProcessing, GlobalId, IsTemplate, DocumentationUrl) 
VALUES (@TestId, @Name, @Description, @IsActive, 0, @CreatedAt, NULL, @MethodId, @ControlScript, ISNULL(@Tags, ''), @Status, @IssueProcessing, @GlobalId, @IsTemplate, @DocumentationUrl)";

                cmd.UseIdentityInsert("dbo.Tests");
                cmd.Parameters.AddWithValue(cmd, "@TestId", newItem.Id);
                cmd.Parameters.AddWithValue(cmd, "@Name", newItem.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "@Description", newItem.Description);
                cmd.Parameters.AddWithValue(cmd, "@IsActive", newItem.IsActive);
                cmd.Parameters.AddWithValue(cmd, "@CreatedAt", newItem.CreatedAt);
                cmd.Parameters.AddWithValue(cmd, "@MethodId", newItem.MethodId);
                cmd.Parameters.AddWithValueNullable(cmd, "@ControlScript", newItem.Script);
                cmd.Parameters.AddWithValueNullable(cmd, "@Tags", newItem.Tags);
                cmd.Parameters.AddWithValueNullable(cmd, "@Status", newItem.Status);
                cmd.Parameters.AddWithValue(cmd, "@IssueProcessing", issueProcessingString);
                cmd.Parameters.AddWithValueNullable(cmd, "@GlobalId", newItem.GlobalId);
                cmd.Parameters.AddWithValue(cmd, "@IsTemplate", newItem.IsTemplate);
                cmd.Parameters.AddWithValueNullable(cmd, "@DocumentationUrl", newItem.DocumentationUrl);

                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var missingItem in missingItems.Where(mi => mi.IsDeleted == false))
            {
                logger.Verbose("Setting the test {TestId} as deleted.", missingItem.TestId);
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                // DeletedAt takes the database server's UTC time, not the importing machine's
                // clock.
                cmd.CommandText = $@"UPDATE dbo.Tests SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE TestId = @TestId";

                cmd.Parameters.AddWithValue(cmd, "TestId", missingItem.TestId);
                await cmd.ExecuteNonQueryAsync();
            }

            foreach (var existingItem in existingItems)
            {
                logger.Verbose("Updating the test {TestId}.", existingItem.Item2.TestId);
                var issueProcessingString = ((Domain.IssueProcessingMode)existingItem.Item1.IssueProcessing).ToString().ToUpper();
                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;

                // Overwrites every column, including CreatedAt, with the package values and clears
                // IsDeleted and DeletedAt, which revives a previously soft-deleted test.
                cmd.CommandText = $@"UPDATE dbo.Tests SET  Name          = @Name 
                                                         , Description   = @Description 
                                                         , IsActive      = @IsActive 
                                                         , IsDeleted     = 0 
                                                         , CreatedAt     = @CreatedAt 
                                                         , DeletedAt     = NULL 
                                                         , MethodId      = @MethodId 
                                                         , ControlScript = @ControlScript 
                                                         , Tags          = ISNULL(@Tags, '')
                                                         , Status        = @Status
                                                         , IssueProcessing = @IssueProcessing
                                                         , GlobalId      = @GlobalId
                                                         , IsTemplate    = @IsTemplate
                                                         , DocumentationUrl = @DocumentationUrl
                    WHERE TestId = @TestId";


                // The key and all values here come from the package entry, Item1.
                cmd.Parameters.AddWithValue(cmd, "@TestId", existingItem.Item1.Id);
                cmd.Parameters.AddWithValue(cmd, "@Name", existingItem.Item1.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "@Description", existingItem.Item1.Description);
                cmd.Parameters.AddWithValue(cmd, "@IsActive", existingItem.Item1.IsActive);
                cmd.Parameters.AddWithValue(cmd, "@CreatedAt", existingItem.Item1.CreatedAt);
                cmd.Parameters.AddWithValue(cmd, "@MethodId", existingItem.Item1.MethodId);
                cmd.Parameters.AddWithValueNullable(cmd, "@ControlScript", existingItem.Item1.Script);
                cmd.Parameters.AddWithValueNullable(cmd, "@Tags", existingItem.Item1.Tags);
                cmd.Parameters.AddWithValueNullable(cmd, "@Status", existingItem.Item1.Status);
                cmd.Parameters.AddWithValue(cmd, "@IssueProcessing", issueProcessingString);
                cmd.Parameters.AddWithValueNullable(cmd, "@GlobalId", existingItem.Item1.GlobalId);
                cmd.Parameters.AddWithValue(cmd, "@IsTemplate", existingItem.Item1.IsTemplate);
                cmd.Parameters.AddWithValueNullable(cmd, "@DocumentationUrl", existingItem.Item1.DocumentationUrl);

                await cmd.ExecuteNonQueryAsync();
            }
            logger.Information("Tests imported.");
        }
    }
}
