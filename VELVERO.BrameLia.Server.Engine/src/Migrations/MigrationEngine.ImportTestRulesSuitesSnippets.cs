/*
 * Writes the test rules, the suites with their test links, and the snippets of a V200 test package
 * into the database through the caller's EF Core transaction. Each method gets the new, missing
 * and existing entries up front. It then inserts new rows under their package ids, removes or
 * flags the missing ones and overwrites the existing ones from the package entry. Every statement
 * is a fresh raw SQL command on the transaction's connection, assigned to that transaction and
 * disposed after it runs. Test rules and suites are deleted physically, while snippets are only
 * flagged as deleted.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Serilog;
using Snippet = VELVERO.BrameLia.Server.Domain.Model.V200.Snippet;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Syncs dbo.TestRules. The package stores rules inside their tests rather than with a test
        /// id, so each new rule's parent test is looked up in the model before the insert.
        /// </summary>
        private async Task importTestRulesAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            // The unwrapped ADO.NET transaction; every command below is assigned to it so the raw
            // SQL commits or rolls back with the caller's EF Core work.
            var dbTx = transaction.GetDbTransaction();

            logger.Information("Importing test-rules.");
            var newItems = getNewTestRules(model, domainContext);
            var missingItems = getMissingTestRules(model, domainContext, false);
            var existingItems = getExistingTestRules(model, domainContext);

            foreach (var newItem in newItems)
            {
                logger.Verbose("Adding the test-rule {Id}.", newItem.Id);

                // Scans every test in the package for one whose Rules list contains this id. If
                // several tests contain it, the first in package order wins; for example, rule 15
                // listed under tests 3 and 8 is stored with TestId 3.
                var parentTest = model.Tests.FirstOrDefault(t => t.Rules.Any(p => p.Id.Equals(newItem.Id)));
                // A rule with no owning test in the package stops the whole import with an
                // exception before this rule's insert is run.
                if (parentTest == null)
                    throw new Exception($"Cannot find the parent test of the test-rule {newItem.Id} in the testpackage!");

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // IsDeleted and DeletedAt are the literals 0 and NULL, so every inserted rule
                // starts active whatever the package says. TestRuleId takes the package id.
                command.CommandText = "INSERT INTO dbo.TestRules (TestRuleId, TestId, Name, Description, Script, FaultTolerance, FaultToleranceType, BoundToProbeId, IsActive, CreatedAt, IsDeleted, DeletedAt, GlobalId, Imports, PostExecuteScript, PreExecuteScript) VALUES (@TestRuleId, @TestId, @Name, @Description, @Script, @FaultTolerance, @FaultToleranceType, @BoundToProbeId, @IsActive, @CreatedAt, 0, NULL, @GlobalId, @Imports, @PostExecuteScript, @PreExecuteScript)";
                command.UseIdentityInsert("dbo.TestRules");

                command.Parameters.AddWithValue(command, "TestRuleId", newItem.Id);
                command.Parameters.AddWithValue(command, "TestId", parentTest.Id);
                command.Parameters.AddWithValue(command, "Name", newItem.Name);
                // Description goes through the plain variant here, unlike Imports and the two
                // execute scripts, which use the nullable one.
                command.Parameters.AddWithValue(command, "Description", newItem.Description);
                command.Parameters.AddWithValue(command, "Script", newItem.Script);
                command.Parameters.AddWithValue(command, "FaultTolerance", newItem.FaultTolerance);
                command.Parameters.AddWithValue(command, "FaultToleranceType", newItem.FaultToleranceType);
                command.Parameters.AddWithValueNullable(command, "BoundToProbeId", newItem.BoundToProbeId);
                command.Parameters.AddWithValue(command, "IsActive", newItem.IsActive);
                command.Parameters.AddWithValue(command, "CreatedAt", newItem.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "GlobalId", newItem.GlobalId);
                command.Parameters.AddWithValueNullable(command, "Imports", newItem.Imports);
                command.Parameters.AddWithValueNullable(command, "PostExecuteScript", newItem.PostExecuteScript);
                command.Parameters.AddWithValueNullable(command, "PreExecuteScript", newItem.PreExecuteScript);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            foreach (var missingItem in missingItems)
            {
                logger.Verbose("Deleting the test-rule {TestRuleId}.", missingItem.TestRuleId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // Missing rules are removed physically rather than flagged. Unlike the
                // script-method and snippet loops, no IsDeleted filter is applied first.
                command.CommandText = "DELETE dbo.TestRules WHERE TestRuleId = @TestRuleId";
                command.Parameters.AddWithValue(command, "TestRuleId", missingItem.TestRuleId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            foreach (var existingItem in existingItems)
            {
                logger.Verbose("Updating the test-rule {TestRuleId}.", existingItem.Item2.TestRuleId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // Besides the content columns, this statement also overwrites CreatedAt from the
                // package, which the script-method, parameter-list and snippet updates leave
                // untouched.
                command.CommandText = "UPDATE dbo.TestRules SET " +
                                      " TestId             = @TestId " +
                                      ",Name               = @Name " +
                                      ",Description        = @Description " +
                                      ",Script             = @Script " +
                                      ",FaultTolerance     = @FaultTolerance " +
                                      ",FaultToleranceType = @FaultToleranceType " +
                                      ",BoundToProbeId     = @BoundToProbeId " +
                                      ",IsActive           = @IsActive " +
                                      ",CreatedAt          = @CreatedAt " +
                                      ",GlobalId           = @GlobalId " +
                                      ",Imports            = @Imports " +
                                      ",PostExecuteScript  = @PostExecuteScript " +
                                      ",PreExecuteScript   = @PreExecuteScript " +
                                      "WHERE TestRuleId = @TestRuleId";
                command.Parameters.AddWithValue(command, "TestRuleId", existingItem.Item2.TestRuleId);
                // TestId is taken from Item2, the database row, so an update keeps the rule under
                // its current test even if the package nests it under a different one.
                command.Parameters.AddWithValue(command, "TestId", existingItem.Item2.TestId);
                command.Parameters.AddWithValue(command, "Name", existingItem.Item1.Name);
                command.Parameters.AddWithValue(command, "Description", existingItem.Item1.Description);
                command.Parameters.AddWithValue(command, "Script", existingItem.Item1.Script);
                command.Parameters.AddWithValue(command, "FaultTolerance", existingItem.Item1.FaultTolerance);
                command.Parameters.AddWithValue(command, "FaultToleranceType", existingItem.Item1.FaultToleranceType);
                command.Parameters.AddWithValueNullable(command, "BoundToProbeId", existingItem.Item1.BoundToProbeId);
                command.Parameters.AddWithValue(command, "IsActive", existingItem.Item1.IsActive);
                command.Parameters.AddWithValue(command, "CreatedAt", existingItem.Item1.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "GlobalId", existingItem.Item1.GlobalId);
                command.Parameters.AddWithValueNullable(command, "Imports", existingItem.Item1.Imports);
                command.Parameters.AddWithValueNullable(command, "PostExecuteScript", existingItem.Item1.PostExecuteScript);
                command.Parameters.AddWithValueNullable(command, "PreExecuteScript", existingItem.Item1.PreExecuteScript);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            logger.Information("Test-rules imported.");
        }

        /// <summary>
        /// Syncs dbo.Suites together with dbo.SuiteTests, the link table that holds one row per
        /// suite and test pair. Missing suites also lose their rows in dbo.SuiteSchedulings.
        /// </summary>
        private async Task importSuitesAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            logger.Information("Importing suites.");

            var newItems = getNewSuites(model, domainContext);
            var missingItems = getMissingSuites(model, domainContext);
            var existingItems = getExistingSuites(model, domainContext);

            foreach (var newItem in newItems)
            {
                logger.Verbose("Adding the suite {Id}.", newItem.Id);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // The suite row is written before its links, so the link rows inserted below have
                // a suite row to refer to.
                command.CommandText = "INSERT INTO dbo.Suites (SuiteId, Name, Description, ControlScript, CreatedAt, GlobalId) VALUES (@SuiteId, @Name, @Description, @ControlScript, @CreatedAt, @GlobalId)";
                command.UseIdentityInsert("dbo.Suites");

                command.Parameters.AddWithValue(command, "SuiteId", newItem.Id);
                command.Parameters.AddWithValue(command, "Name", newItem.Name);
                command.Parameters.AddWithValueNullable(command, "Description", newItem.Description);
                command.Parameters.AddWithValueNullable(command, "ControlScript", newItem.ControlScript);
                command.Parameters.AddWithValue(command, "CreatedAt", newItem.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "GlobalId", newItem.GlobalId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();

                // Each id in the package's Tests list becomes one link row. An empty list leaves
                // the new suite with no tests.
                foreach (var testId in newItem.Tests)
                {
                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    command.CommandText = "INSERT INTO dbo.SuiteTests (SuiteId, TestId) VALUES (@SuiteId, @TestId)";
                    command.Parameters.AddWithValue(command, "SuiteId", newItem.Id);
                    command.Parameters.AddWithValue(command, "TestId", testId);

                    await command.ExecuteNonQueryAsync();

                    command.Dispose();
                }
            }

            foreach (var missingItem in missingItems)
            {
                logger.Verbose("Deleting the suite {SuiteId}.", missingItem.SuiteId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // Schedulings and test links are deleted before the suite row, so no dependent row
                // still points at the suite when it is removed.
                command.CommandText = "DELETE dbo.SuiteSchedulings WHERE SuiteId = @SuiteId";
                command.Parameters.AddWithValue(command, "SuiteId", missingItem.SuiteId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();

                command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "DELETE dbo.SuiteTests WHERE SuiteId = @SuiteId";
                command.Parameters.AddWithValue(command, "SuiteId", missingItem.SuiteId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();

                command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "DELETE dbo.Suites WHERE SuiteId = @SuiteId";
                command.Parameters.AddWithValue(command, "SuiteId", missingItem.SuiteId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            foreach (var existingItem in existingItems)
            {
                logger.Verbose("Updating the suite {SuiteId}.", existingItem.Item2.SuiteId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // CreatedAt is overwritten from the package here, as it is in the test-rule
                // update.
                command.CommandText = "UPDATE dbo.Suites SET " +
                                      " Name          = @Name " +
                                      ",Description   = @Description " +
                                      ",ControlScript = @ControlScript " +
                                      ",CreatedAt     = @CreatedAt " +
                                      ",GlobalId      = @GlobalId " +
                                      "WHERE SuiteId = @SuiteId";
                command.Parameters.AddWithValue(command, "SuiteId", existingItem.Item2.SuiteId);
                command.Parameters.AddWithValue(command, "Name", existingItem.Item1.Name);
                command.Parameters.AddWithValueNullable(command, "Description", existingItem.Item1.Description);
                command.Parameters.AddWithValueNullable(command, "ControlScript", existingItem.Item1.ControlScript);
                command.Parameters.AddWithValue(command, "CreatedAt", existingItem.Item1.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "GlobalId", existingItem.Item1.GlobalId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();


                // Membership is replaced, not merged: every link of the suite is deleted and then
                // rebuilt from the package. For example, stored links to tests 1, 2 and 3 with a
                // package list of 2 and 4 leave links to tests 2 and 4 only.
                command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                command.CommandText = "DELETE dbo.SuiteTests WHERE SuiteId = @SuiteId";
                command.Parameters.AddWithValue(command, "SuiteId", existingItem.Item2.SuiteId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();

                foreach (var testId in existingItem.Item1.Tests)
                {
                    command = dbTx.Connection.CreateCommand();
                    command.Transaction = dbTx;
                    command.CommandText = "INSERT INTO dbo.SuiteTests (SuiteId, TestId) VALUES (@SuiteId, @TestId)";
                    command.Parameters.AddWithValue(command, "SuiteId", existingItem.Item1.Id);
                    command.Parameters.AddWithValue(command, "TestId", testId);

                    await command.ExecuteNonQueryAsync();

                    command.Dispose();
                }
            }

            logger.Information("Suites imported.");
        }

        /// <summary>
        /// Syncs dbo.Snippets. Missing snippets are flagged as deleted instead of being removed,
        /// and existing snippets are revived on update.
        /// </summary>
        private async Task importSnippetsAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            logger.Information("Importing snippets.");
            var newItems = getNewSnippets(model, domainContext, true);
            var missingItems = getMissingSnippets(model, domainContext, true);
            var existingItems = getExistingSnippets(model, domainContext, true);

            foreach (var newItem in newItems)
            {
                logger.Verbose("Adding the snippet {Id}.", newItem.Id);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // IsDeleted is the literal 0, so each new snippet starts active. SnippetCategoryId
                // is always supplied through the plain variant, while Description, Body and
                // GlobalId use the nullable one.
                command.CommandText = "INSERT INTO dbo.Snippets (SnippetId, Code, Name, Description, Body, IsDeleted, CreatedAt, GlobalId, SnippetCategoryId) VALUES (@SnippetId, @Code, @Name, @Description, @Body, 0, @CreatedAt, @GlobalId, @SnippetCategoryId)";
                command.UseIdentityInsert("dbo.Snippets");

                command.Parameters.AddWithValue(command, "SnippetId", newItem.Id);
                command.Parameters.AddWithValue(command, "Code", newItem.Code);
                command.Parameters.AddWithValue(command, "Name", newItem.Name);
                command.Parameters.AddWithValueNullable(command, "Description", newItem.Description);
                command.Parameters.AddWithValueNullable(command, "Body", newItem.Body);
                command.Parameters.AddWithValue(command, "CreatedAt", newItem.CreatedAt);
                command.Parameters.AddWithValueNullable(command, "GlobalId", newItem.GlobalId);
                command.Parameters.AddWithValue(command, "SnippetCategoryId", newItem.SnippetCategoryId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            // Only snippets not yet flagged are updated, so a snippet that is already deleted
            // keeps its original DeletedAt.
            foreach (var missingItem in missingItems.Where(mi => !mi.IsDeleted))
            {
                logger.Verbose("Setting the snippet {SnippetId} as deleted.", missingItem.SnippetId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // DeletedAt comes from the database server's UTC clock.
                command.CommandText = "UPDATE dbo.Snippets SET IsDeleted=1, " +
                                      "DeletedAt=GETUTCDATE() " +
                                      "WHERE SnippetId = @SnippetId";
                command.Parameters.AddWithValue(command, "SnippetId", missingItem.SnippetId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            foreach (var existingItem in existingItems)
            {
                logger.Verbose("Updating the snippet {SnippetId}.", existingItem.Item2.SnippetId);

                var command = dbTx.Connection.CreateCommand();
                command.Transaction = dbTx;
                // IsDeleted=0 revives a snippet that reappears in the package. CreatedAt is not in
                // the SET list, unlike the test-rule and suite updates, so the original creation
                // time stays.
                command.CommandText = "UPDATE dbo.Snippets SET " +
                                      " Code              = @Code " +
                                      ",Name              = @Name " +
                                      ",Description       = @Description " +
                                      ",Body              = @Body " +
                                      ",IsDeleted         = 0 " +
                                      ",GlobalId          = @GlobalId " +
                                      ",SnippetCategoryId = @SnippetCategoryId " +
                                      "WHERE SnippetId = @SnippetId";
                // Item2, the database row, supplies only the key, and Item1, the package entry,
                // supplies the new values.
                command.Parameters.AddWithValue(command, "SnippetId", existingItem.Item2.SnippetId);
                command.Parameters.AddWithValue(command, "Code", existingItem.Item1.Code);
                command.Parameters.AddWithValue(command, "Name", existingItem.Item1.Name);
                command.Parameters.AddWithValueNullable(command, "Description", existingItem.Item1.Description);
                command.Parameters.AddWithValueNullable(command, "Body", existingItem.Item1.Body);
                command.Parameters.AddWithValueNullable(command, "GlobalId", existingItem.Item1.GlobalId);
                command.Parameters.AddWithValue(command, "SnippetCategoryId", existingItem.Item1.SnippetCategoryId);

                await command.ExecuteNonQueryAsync();

                command.Dispose();
            }

            logger.Information("Snippets imported.");
        }
    }
}
