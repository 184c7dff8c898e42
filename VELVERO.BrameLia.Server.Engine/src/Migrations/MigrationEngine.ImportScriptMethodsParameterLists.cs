/*
 * Writes the script methods, parameter lists, parameter-list fields and parameter-list items of a
 * V200 test package into the database, and builds the JSON schema that describes such a package.
 * Each import method takes the caller's EF Core transaction, unwraps the ADO.NET transaction
 * inside it and runs raw SQL commands on that transaction's connection, so its writes commit or
 * roll back with the caller's other work. Each method asks three helpers for the new, missing and
 * existing entries before any write. It then inserts the new rows under their package ids, removes
 * or flags the missing ones and overwrites the existing ones from the package.
 */
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using Microsoft.EntityFrameworkCore.Storage;
using NJsonSchema;
using NJsonSchema.NewtonsoftJson.Generation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TestModel = VELVERO.BrameLia.Server.Domain.Model.V200.TestModel;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    /// <summary>
    /// Provides methods to migrate/import VELVERO.BrameLia data between environments.
    /// Supports scenarios e.g. migrating tests from a DEV to INT environment.
    /// </summary>
    public partial class MigrationEngine : IMigrationEngine
    {
        /// <summary>
        /// Builds the schema synchronously and wraps it in a completed task. Only V200 is handled
        /// and any other version value throws, so a new model version needs its own branch here.
        /// </summary>
        public Task<JsonSchema> GetSchemaAsync(ModelVersion version)
        {
            var generatorSettings = new NewtonsoftJsonSchemaGeneratorSettings();
            // The camel-case resolver makes the schema's property names match camel-cased package
            // JSON; for example, a GlobalId property is described as globalId.
            generatorSettings.SerializerSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
            // as the schema generator before: open to members of derived types (a model's probes are dynamic or static ones)
            generatorSettings.AlwaysAllowAdditionalObjectProperties = true;

            JsonSchema schema = null;
            if (version == ModelVersion.V200)
            {
                // The schema is generated from the V200 TestModel type, so any change to that
                // class changes which packages the schema accepts.
                schema = JsonSchema.FromType(typeof(TestModel), generatorSettings);
                schema.Id = "https://bramelia.example/schemas/bramelia/model/V200";
            }
            else
            {
                // Reached for every version other than V200; the message carries the enum name of
                // the rejected version.
                throw new Exception($"An invalid version '{version.ToString()}' was detected!");
            }

            // Forces the root schema to be typed as an object, whatever the generator inferred for
            // TestModel.
            schema.Type = JsonObjectType.Object;

            return Task.FromResult(schema);
        }

        #region IMPORT

        /// <summary>
        /// Syncs dbo.ScriptMethods with the package. New rows keep the package id, missing rows are
        /// soft-deleted, and existing rows are overwritten and revived.
        /// </summary>
        private async Task importScriptMethodsAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            // Every command below runs on this transaction's connection and is explicitly assigned
            // to it, so the raw SQL becomes part of the caller's EF Core transaction.
            var dbTx = transaction.GetDbTransaction();

            // list items
            logger.Information($"Importing scriptmethods.");

            // create missing items
            var newItems = getNewScriptMethods(model, domainContext, true);
            // flag removed items
            var missingItems = getMissingScriptMethods(model, domainContext, true);
            // update existing items
            var existingItems = getExistingScriptMethods(model, domainContext, true);

            // create missing items
            foreach (var item in newItems)
            {
                // The doubled braces survive string interpolation as a literal {Id} placeholder,
                // which the logger fills from item.Id as a structured property.
                this.logger.Verbose($"Adding the scriptmethod {{Id}}.", item.Id);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // The package id is written into ScriptMethodId, so the row ids match the package
                // rather than being chosen by the database. IsDeleted is the literal 0, so every
                // inserted row starts active.
                cmd.CommandText = @"INSERT INTO dbo.ScriptMethods (ScriptMethodId, Imports, Name, Description, Body, IsDeleted, CreatedAt, GlobalId) VALUES (@ScriptMethodId, @Imports, @Name, @Description, @Body, 0, @CreatedAt, @GlobalId)";
                // Called with the table this insert targets. Each insert in these files that
                // writes its own id column makes the same call before adding parameters.
                cmd.UseIdentityInsert("dbo.ScriptMethods");
                cmd.Parameters.AddWithValue(cmd, "ScriptMethodId", item.Id);
                cmd.Parameters.AddWithValue(cmd, "Imports", item.Imports);
                cmd.Parameters.AddWithValue(cmd, "Name", item.Name);
                // Description, Body and GlobalId go through the nullable variant, while Imports
                // and Name use the plain one.
                cmd.Parameters.AddWithValueNullable(cmd, "Description", item.Description);
                cmd.Parameters.AddWithValueNullable(cmd, "Body", item.Body);
                cmd.Parameters.AddWithValue(cmd, "CreatedAt", item.CreatedAt);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", item.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }

            // decativate missing items
            foreach (var item in missingItems.Where(mi => !mi.IsDeleted))
            {
                this.logger.Verbose($"Setting the scriptmethod {{ScriptMethodId}} as deleted.", item.ScriptMethodId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // DeletedAt comes from the database server's UTC clock, not from the application
                // host.
                cmd.CommandText = @"UPDATE dbo.ScriptMethods SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ScriptMethodId = @ScriptMethodId";
                cmd.Parameters.AddWithValue(cmd, "ScriptMethodId", item.ScriptMethodId);
                await cmd.ExecuteNonQueryAsync();
            }

            // update existing items
            foreach (var mItem in existingItems)
            {
                // Item2 is the database row and supplies only the key. Item1 is the package entry
                // and supplies every new column value.
                this.logger.Verbose($"Updating the scriptmethod {{SnippetId}}.", mItem.Item2.ScriptMethodId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // IsDeleted is reset to 0, so a script method flagged earlier that is present in
                // the package again becomes active. CreatedAt is not in the SET list and keeps its
                // database value.
                cmd.CommandText = @"UPDATE dbo.ScriptMethods SET 
                                          Imports       = @Imports 
                                         ,Name          = @Name 
                                         ,Description   = @Description 
                                         ,Body          = @Body 
                                         ,IsDeleted     = 0 
                                         ,GlobalId      = @GlobalId
                                     WHERE ScriptMethodId = @ScriptMethodId";
                cmd.Parameters.AddWithValue(cmd, "ScriptMethodId", mItem.Item2.ScriptMethodId);
                cmd.Parameters.AddWithValue(cmd, "Imports", mItem.Item1.Imports);
                cmd.Parameters.AddWithValue(cmd, "Name", mItem.Item1.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", mItem.Item1.Description);
                cmd.Parameters.AddWithValueNullable(cmd, "Body", mItem.Item1.Body);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", mItem.Item1.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }

            logger.Information($"Scriptmethods imported.");
        }

        /// <summary>
        /// Runs the same three-phase sync for dbo.ParameterLists. New lists are inserted with their
        /// package ids, missing lists that are not yet flagged are soft-deleted, and existing lists
        /// are overwritten and revived.
        /// </summary>
        private async Task importParameterListsAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            // list items
            logger.Information($"Importing parameterlists.");

            // create missing items
            var newItems = getNewParameterLists(model, domainContext, true);
            // flag removed items
            var missingParameterLists = getMissingParameterLists(model, domainContext, true);
            // update existing items
            var existingParameterLists = getExistingParameterLists(model, domainContext, true);

            // create missing items
            foreach (var item in newItems)
            {
                this.logger.Verbose($"Adding the parameterlist {{Id}}.", item.Id);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // Code and Name use the plain variant, and Description and GlobalId use the
                // nullable one, the same as in the update statement below.
                cmd.CommandText = @"INSERT INTO dbo.ParameterLists (ParameterListId, Code, Name, Description, IsDeleted, CreatedAt, GlobalId) VALUES (@ParameterListId, @Code, @Name, @Description, 0, @CreatedAt, @GlobalId)";
                cmd.UseIdentityInsert("dbo.ParameterLists");
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", item.Id);
                cmd.Parameters.AddWithValue(cmd, "Code", item.Code);
                cmd.Parameters.AddWithValue(cmd, "Name", item.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", item.Description);
                cmd.Parameters.AddWithValue(cmd, "CreatedAt", item.CreatedAt);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", item.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }

            // decativate missing items
            foreach (var item in missingParameterLists.Where(mi => !mi.IsDeleted))
            {
                // Only lists that are not yet flagged reach this point, so DeletedAt is set once
                // and is not refreshed by later imports.
                this.logger.Verbose($"Setting the parameterlist {{ParameterListId}} as deleted.", item.ParameterListId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                cmd.CommandText = @"UPDATE dbo.ParameterLists SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ParameterListId = @ParameterListId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", item.ParameterListId);
                await cmd.ExecuteNonQueryAsync();
            }

            // update existing items
            foreach (var mItem in existingParameterLists)
            {
                this.logger.Verbose($"Updating the parameterlist {{ParameterListId}}.", mItem.Item2.ParameterListId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // CreatedAt is left out of the SET list, so an update keeps the original creation
                // time. IsDeleted=0 revives a list that reappears in the package.
                cmd.CommandText = @"UPDATE dbo.ParameterLists SET 
                                          Code          = @Code 
                                         ,Name          = @Name 
                                         ,Description   = @Description 
                                         ,IsDeleted     = 0 
                                         ,GlobalId      = @GlobalId
                                     WHERE ParameterListId = @ParameterListId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", mItem.Item2.ParameterListId);
                cmd.Parameters.AddWithValue(cmd, "Code", mItem.Item1.Code);
                cmd.Parameters.AddWithValue(cmd, "Name", mItem.Item1.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", mItem.Item1.Description);
                cmd.Parameters.AddWithValueNullable(cmd, "GlobalId", mItem.Item1.GlobalId);
                await cmd.ExecuteNonQueryAsync();
            }

            logger.Information($"Parameterlists imported.");
        }

        /// <summary>
        /// Syncs dbo.ParameterListFields. These statements use no deleted flag for fields, so
        /// missing fields are removed with a hard DELETE, and the missing set is used without any
        /// filter.
        /// </summary>
        private async Task importParameterListFieldsAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            // list items
            logger.Information($"Importing parameterlist-fields.");

            // create missing items
            var newItems = getNewParameterListFields(model, domainContext, true);
            // flag removed items
            var missingItems = getMissingParameterListFields(model, domainContext, true);
            // update existing items
            var existingItems = getExistingParameterListFields(model, domainContext, true);

            // create missing items
            foreach (var item in newItems)
            {
                this.logger.Verbose($"Adding the parameterlist-field {{Id}}.", item.Id);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // The field row carries its list's id from the package. This insert has no
                // IsDeleted or CreatedAt column, unlike the list and script-method inserts.
                cmd.CommandText = @"INSERT INTO dbo.ParameterListFields (ParameterListFieldId, ParameterListId, Name, Description, DataType, Sort, AllowedValues) VALUES (@ParameterListFieldId, @ParameterListId, @Name, @Description, @DataType, @Sort, @AllowedValues)";
                cmd.UseIdentityInsert("dbo.ParameterListFields");
                cmd.Parameters.AddWithValue(cmd, "ParameterListFieldId", item.Id);
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", item.ParameterListId);
                cmd.Parameters.AddWithValue(cmd, "Name", item.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", item.Description);
                cmd.Parameters.AddWithValue(cmd, "DataType", item.DataType);
                cmd.Parameters.AddWithValue(cmd, "Sort", item.Sort);
                cmd.Parameters.AddWithValue(cmd, "AllowedValues", item.AllowedValues);
                await cmd.ExecuteNonQueryAsync();
            }

            // delete missing items
            foreach (var item in missingItems)
            {
                this.logger.Verbose($"Deleting the parameterlist-field {{ParameterListFieldId}}.", item.ParameterListFieldId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // The row is removed physically, so there is no soft-deleted field left to revive
                // in a later update.
                cmd.CommandText = @"DELETE dbo.ParameterListFields WHERE ParameterListFieldId = @ParameterListFieldId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListFieldId", item.ParameterListFieldId);
                await cmd.ExecuteNonQueryAsync();
            }

            // update existing items
            foreach (var mItem in existingItems)
            {
                this.logger.Verbose($"Updating the parameterlist-field {{ParameterListFieldId}}.", mItem.Item2.ParameterListFieldId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // ParameterListId is in the SET list, so a field can move between lists. For
                // example, field 7 stored under list 2 and placed under list 5 in the package ends
                // up pointing at list 5.
                cmd.CommandText = @"UPDATE dbo.ParameterListFields SET 
                                          ParameterListId = @ParameterListId
                                         ,Name            = @Name 
                                         ,Description     = @Description 
                                         ,DataType        = @DataType 
                                         ,Sort            = @Sort 
                                         ,AllowedValues   = @AllowedValues
                                     WHERE ParameterListFieldId = @ParameterListFieldId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListFieldId", mItem.Item2.ParameterListFieldId);
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", mItem.Item1.ParameterListId);
                cmd.Parameters.AddWithValue(cmd, "Name", mItem.Item1.Name);
                cmd.Parameters.AddWithValueNullable(cmd, "Description", mItem.Item1.Description);
                cmd.Parameters.AddWithValue(cmd, "DataType", mItem.Item1.DataType);
                cmd.Parameters.AddWithValue(cmd, "Sort", mItem.Item1.Sort);
                cmd.Parameters.AddWithValue(cmd, "AllowedValues", mItem.Item1.AllowedValues);
                await cmd.ExecuteNonQueryAsync();
            }

            logger.Information($"Parameterlist-Fields imported.");
        }

        /// <summary>
        /// Syncs dbo.ParameterListItems. New items are inserted with their package ids, missing
        /// items are soft-deleted, and existing items are overwritten and revived.
        /// </summary>
        private async Task importParameterListItemsAsync(TestModel model, ImportOptions options, IDbContextTransaction transaction, DomainContext domainContext)
        {
            var dbTx = transaction.GetDbTransaction();

            // list items
            logger.Information($"Importing parameterlist-items.");

            // create missing items
            var newItems = getNewParameterListItems(model, domainContext, true);
            // flag removed items
            var missingItems = getMissingParameterListItems(model, domainContext, true);
            // update existing items
            var existingItems = getExistingParameterListItems(model, domainContext, true);

            // create missing items
            foreach (var item in newItems)
            {
                this.logger.Verbose($"Adding the parameterlist-item {{Id}}.", item.Id);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // DataJson is stored exactly as the package gives it. IsActive comes from the
                // package, while IsDeleted is fixed at 0 for every new item.
                cmd.CommandText = @"INSERT INTO dbo.ParameterListItems (ParameterListItemId, ParameterListId, DataJson, IsActive, Sort, IsDeleted) VALUES (@ParameterListItemId, @ParameterListId, @DataJson, @IsActive, @Sort, 0)";
                cmd.UseIdentityInsert("dbo.ParameterListItems");
                cmd.Parameters.AddWithValue(cmd, "ParameterListItemId", item.Id);
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", item.ParameterListId);
                cmd.Parameters.AddWithValue(cmd, "DataJson", item.DataJson);
                cmd.Parameters.AddWithValue(cmd, "IsActive", item.IsActive);
                cmd.Parameters.AddWithValue(cmd, "Sort", item.Sort);
                await cmd.ExecuteNonQueryAsync();
            }

            // decativate missing items
            foreach (var item in missingItems)
            {
                this.logger.Verbose($"Setting the parameterlist-item {{ParameterListItemId}} as deleted.", item.ParameterListItemId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                cmd.CommandText = @"UPDATE dbo.ParameterListItems SET IsDeleted=1, DeletedAt=GETUTCDATE() WHERE ParameterListItemId = @ParameterListItemId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListItemId", item.ParameterListItemId);
                await cmd.ExecuteNonQueryAsync();
            }

            // update existing items
            foreach (var mItem in existingItems)
            {
                this.logger.Verbose($"Updating the parameterlist-item {{ParameterListItemId}}.", mItem.Item2.ParameterListItemId);

                using var cmd = dbTx.Connection.CreateCommand();
                cmd.Transaction = dbTx;
                // Reviving an item sets IsDeleted to 0 and also clears DeletedAt to NULL, so a
                // restored item carries no deletion time.
                cmd.CommandText = @"UPDATE dbo.ParameterListItems SET 
                                          ParameterListId = @ParameterListId
                                         ,DataJson        = @DataJson 
                                         ,IsActive        = @IsActive 
                                         ,Sort            = @Sort 
                                         ,IsDeleted       = 0 
                                         ,DeletedAt       = NULL 
                                     WHERE ParameterListItemId = @ParameterListItemId";
                cmd.Parameters.AddWithValue(cmd, "ParameterListItemId", mItem.Item2.ParameterListItemId);
                cmd.Parameters.AddWithValue(cmd, "ParameterListId", mItem.Item1.ParameterListId);
                cmd.Parameters.AddWithValue(cmd, "DataJson", mItem.Item1.DataJson);
                cmd.Parameters.AddWithValue(cmd, "IsActive", mItem.Item1.IsActive);
                cmd.Parameters.AddWithValue(cmd, "Sort", mItem.Item1.Sort);
                await cmd.ExecuteNonQueryAsync();
            }

            logger.Information($"Parameterlist-Items imported.");
        }

        /// <summary>
        /// Options handed to each import method. Default turns OverwriteTargetChanges on.
        /// </summary>
        public class ImportOptions
        {
            public bool OverwriteTargetChanges { get; set; }

            /// <summary>
            /// A new instance is built on every read, so setting a property on
            /// ImportOptions.Default changes only that copy and never affects later callers.
            /// </summary>
            public static ImportOptions Default => new ImportOptions() { OverwriteTargetChanges = true };
        }
        #endregion IMPORT
    }
}
