/*
 * Installs a parameter list artifact: it checks it in a validation pass and then creates or
 * updates the list with its fields and items in an execution pass. Both ValidateAsync and
 * ExecuteAsync first call ExtractInputsAsync to read the activity inputs into instance fields.
 * They then call ApplyParametersAsync, which may replace the code and name with run parameters
 * keyed by the global id. The conflict check against stored lists uses these final values. In the
 * validation pass, a clash yields errors, warnings or input requests under the same
 * "<globalId>.Code" and "<globalId>.Name" keys that ApplyParametersAsync reads later. Execution
 * then installs the fields and finally the items, which it reads from a CSV file and reconciles by
 * primary key or by full replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    /// <summary>
    /// Holds per-run input state in instance fields, so one instance handles one activity at a
    /// time; each public call refills the fields before using them.
    /// </summary>
    public class ParameterListInstaller : IArtifactInstaller
    {
        #region Fields

        /// <summary>
        /// Receives progress messages and errors; ExecuteAsync logs every failure here before
        /// rethrowing it.
        /// </summary>
        private readonly ILogger _Logger;
        /// <summary>
        /// Performs every lookup and change to stored parameter lists, fields and items.
        /// </summary>
        private readonly IParameterListManager _ParameterListManager;

        // Inputs
        private string globalId;
        /// <summary>
        /// Read from the "Code" input and possibly replaced by the "&lt;globalId&gt;.Code" run
        /// parameter; the conflict check uses the final value.
        /// </summary>
        private string code;
        /// <summary>
        /// Read from the "Name" input and possibly replaced by the "&lt;globalId&gt;.Name" run
        /// parameter.
        /// </summary>
        private string name;
        /// <summary>
        /// Optional; may be null, since only GlobalId, Code and Name are checked for blank values.
        /// </summary>
        private string description;
        /// <summary>
        /// Each entry is read through the keys "Name", "Description" and "DataType", with
        /// "AllowedValues" optional; its position also maps CSV columns to field names.
        /// </summary>
        private List<Dictionary<string, object>> fieldDefinitions;
        /// <summary>
        /// Names of the fields whose values, joined with "|", identify an item; an empty list makes
        /// item installation replace all items.
        /// </summary>
        private List<string> primaryKey;
        /// <summary>
        /// Set only when the "Items" input is present; it is used as a file location only if it
        /// contains "://".
        /// </summary>
        private string itemsFileName;
        /// <summary>
        /// Defaults to Overwrite when the input is absent; it decides what happens when a list with
        /// the same code or name exists.
        /// </summary>
        private ConflictResolution conflictResolution;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Stores only the two dependencies; all input state is filled later by ExtractInputsAsync.
        /// </summary>
        public ParameterListInstaller(
            ILogger logger,
            IParameterListManager parameterListManager
        )
        {
            this._Logger = logger;
            this._ParameterListManager = parameterListManager;
        }

        #endregion Constructors

        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Only input extraction is guarded, so a missing or invalid input becomes a single
            // INPUT_ERROR in the result instead of an exception.
            try
            {
                // Get input values
                await ExtractInputsAsync(activityHandler, context);
            }
            catch (Exception e)
            {
                // globalId holds whatever was assigned before the failure, so it is null or blank
                // when the GlobalId input itself failed.
                return new ArtifactInstallerValidationResult()
                {
                    Errors = new List<ActivityValidationError>()
                    {
                        new ArtifactInstallerValidationError()
                        {
                            // This error result carries no payload or artifact name, unlike the
                            // normal result built below.
                            ArtifactType = ArtifactType.ParameterList,
                            GlobalId = globalId,
                            Code = "INPUT_ERROR",
                            Message = "Error when exracting activity inputs.",
                            Exception = e
                        }
                    },
                };
            }

            // check parameters
            await ApplyParametersAsync(activityHandler, context);

            // From here on, code and name may already hold the run-parameter overrides, so the
            // lookups below check the names that would really be installed.
            _Logger.Information("Validating ParameterList {GlobalId}.", globalId);

            var validationResult = new ArtifactInstallerValidationResult();
            validationResult.Name = activityHandler.Activity.Name;
            validationResult.ArtifactType = ArtifactType.ParameterList;
            validationResult.ArtifactGlobalId = globalId;
            validationResult.ArtifactName = name;
            validationResult.ArtifactDescription = description;
            // The code goes into the payload so that the caller can see the code that was checked,
            // including any override.
            validationResult.Payload.Add("Code", code);

            // check if the parameter list exists already with the same code and or name, in that case ask in the input what to do, update, create new, or skip
            var parameterListWithSameCode = await _ParameterListManager.GetParameterListByCodeAsync(code, false);
            // The name is looked up separately from the code, so a clash on either one alone
            // counts as a conflict.
            var parameterListWithSameName = await _ParameterListManager.GetParameterListByNameAsync(name, false);

            if (parameterListWithSameCode != null || parameterListWithSameName != null)
            {
                // Only the Fail case makes the result an error; Overwrite and Skip only add
                // warnings, and New and Ask add input requests.
                switch (conflictResolution)
                {
                    case ConflictResolution.Fail:
                        // This reports in advance the failure that ExecuteAsync will throw for the
                        // same resolution.
                        validationResult.AddError("FAIL", "A parameter list with the same name and or code already exists. The installer will fail if you proceed with the installation.");
                        break;
                    case ConflictResolution.Overwrite:
                        validationResult.AddWarning("OVERWRITE", "A parameter list with the same name and or code already exists. The installer will overwrite it if you proceed with the installation.");
                        break;
                    // For New, each clashing attribute gets its own input request with a suggested
                    // free value, so a clash on the code alone asks only for a new code.
                    case ConflictResolution.New:
                        // suggest a new code for the new parameter list
                        if (parameterListWithSameCode != null)
                        {
                            string newCode = parameterListWithSameCode.Code;

                            // Tries suffixes 1 to 998, formatted with at least three digits, and
                            // stops at the first code that is not in use; for code "RATES", the
                            // first free candidate might be "RATES_001", or "RATES_012" if 001 to
                            // 011 are taken.
                            for (int i = 1; i < 999; i++)
                            {
                                // If every candidate is taken, the loop ends with the last one,
                                // "<code>_998", as the suggestion even though it exists.
                                newCode = parameterListWithSameCode.Code + "_" + i.ToString("#000");

                                if (await _ParameterListManager.GetParameterListByCodeAsync(newCode, false) == null)
                                {
                                    break;
                                }
                            }

                            // The request key "<globalId>.Code" matches the parameter
                            // ApplyParametersAsync reads, so the entered code replaces the input
                            // code on the next run; the length limits are 3 to 100, with the old
                            // code and the suggestion passed as values.
                            validationResult.AddInputRequest(InputType.Text, "A parameter list with the same code already exists. The installer will create a new one if you proceed with the installation. Please enter the new code for the new parameter list.", globalId + ".Code", "Code", "Enter a code for the new parameter list.", "CODE", "ALREADYEXISTS", 3, 100, null, null, null, parameterListWithSameCode.Code, newCode);
                        }

                        // suggest a new name for the new parameter list
                        if (parameterListWithSameName != null)
                        {
                            // Same search as for the code, but checked against names, for example
                            // "Prices" to "Prices_001".
                            string newName = parameterListWithSameName.Name;

                            for (int i = 1; i < 999; i++)
                            {
                                newName = parameterListWithSameName.Name + "_" + i.ToString("#000");

                                if (await _ParameterListManager.GetParameterListByNameAsync(newName, false) == null)
                                {
                                    break;
                                }
                            }

                            // Answered under "<globalId>.Name", which ApplyParametersAsync picks
                            // up as the replacement name.
                            validationResult.AddInputRequest(InputType.Text, "A parameter list with the same name already exists. The installer will create a new one if you proceed with the installation. Please enter the new name for the new parameter list.", globalId + ".Name", "Name", "Enter a name for the new parameter list.", "NAME", "ALREADYEXISTS", 3, 100, null, null, null, parameterListWithSameName.Name, newName);
                        }

                        break;
                    case ConflictResolution.Skip:
                        // Skip still lets validation succeed; ExecuteAsync then returns without
                        // touching the existing list.
                        validationResult.AddWarning("SKIP", "A parameter list with the same name and or code already exists. The installer will skip installing it if you proceed with the installation.");
                        break;
                    // Ask offers the three choices Overwrite, New and Skip, ordered by their Order
                    // values, under the key "<globalId>.Update".
                    case ConflictResolution.Ask:
                        // ask for further input, whether the existing parameter list should be updated, a new one created or the installation should be skipped
                        validationResult.AddInputRequest(InputType.Selection, "A parameter list with the same name or code already exists. Choose whether you want to overwrite it, create a new one with a new name and code, or to skip it.", globalId + ".Update", "Conflict Resolution", "A parameter list with the same name or code already exists. Choose whether you want to overwrite it, create a new one with a new name and code, or to skip it.", "INPUT_REQUEST", null, null, null, null, null, new List<InputOption>() {
                             new InputOption()
                             {
                                 Id = "Overwrite",
                                 Label= "Overwrite existing parameter list",
                                 Order = 1
                             },
                             new InputOption()
                             {
                                 Id = "New",
                                 Label= "Create a new parameter list",
                                 Order = 2
                             },
                            new InputOption()
                             {
                                 Id = "Skip",
                                 Label= "Skip installation of parameter list",
                                 Order = 3
                             }
                        });

                        break;
                }
            }

            // With no clash, the result has no errors, warnings or requests, only the artifact
            // description.
            return validationResult;
        }

        /// <summary>
        /// Runs the same extraction and override steps as ValidateAsync, but every failure is
        /// logged and rethrown instead of being turned into a result.
        /// </summary>
        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                // Get input values
                await ExtractInputsAsync(activityHandler, context);

                // check parameters
                await ApplyParametersAsync(activityHandler, context);

                // Inputs are re-extracted here rather than reused from validation, because the
                // instance fields may belong to another run.
                _Logger.Information("Installing ParameterList {GlobalId}.", globalId);

                // check if the parameter list exists already with the same code and or name, in that case handle it according to the conflict resolution
                var parameterListWithSameCode = await _ParameterListManager.GetParameterListByCodeAsync(code, false);
                var parameterListWithSameName = await _ParameterListManager.GetParameterListByNameAsync(name, false);

                // Stays null only on paths that return or throw before the field and item
                // installation.
                ParameterList parameterList = null;

                // When both lookups are null, code and name are free, which is also how a New
                // resolution works once the parameters have replaced both values.
                if (parameterListWithSameCode != null || parameterListWithSameName != null)
                {
                    // Only Fail, Skip and Overwrite are acted on when a clash exists; New, Ask or
                    // any other value ends in the exception of the final else branch.
                    if (conflictResolution == ConflictResolution.Fail)
                    {
                        string reason = "A parameter list with the code '" + code + "' or name '" + name + "' already exists and the installer is configured to fail in such a case!";
                        this._Logger.Error(reason);
                        throw new Exception(reason);
                    }
                    else if (conflictResolution == ConflictResolution.Skip)
                    {
                        this._Logger.Information("The parameter list installation is skipped, because a parameter list with the code '{Code}' or name '{Name}' already exists and the installer is configured to skip in such a case!", code, name);
                        // Skip returns before fields and items are touched, so the existing list
                        // stays exactly as it is.
                        return;
                    }
                    else if (conflictResolution == ConflictResolution.Overwrite)
                    {
                        // When the code and the name match two different lists, only the list
                        // matched by code is updated, with the new code, name and description.
                        var existingParameterList = parameterListWithSameCode ?? parameterListWithSameName;
                        this._Logger.Information("Updating already existing parameter list {ParameterListId}", existingParameterList.ParameterListId);
                        parameterList = await _ParameterListManager.UpdateParameterListAsync(existingParameterList.ParameterListId, code, name, description);
                    }
                    else
                    {
                        // The reason text includes the resolution value, for example "New", to
                        // show which setting could not be applied.
                        string reason = "A parameter list with the code '" + code + "' or name '" + name + "' already exists and the conflict resolution '" + conflictResolution + "' couldn't be applied!";
                        this._Logger.Error(reason);
                        throw new Exception(reason);
                    }
                }
                else
                {
                    _Logger.Debug("Creating ParameterList {Code}.", code);
                    // Creation takes only the global id, code and name, so the description is set
                    // by the update call that follows.
                    parameterList = await _ParameterListManager.CreateParameterListAsync(globalId, code, name);
                    parameterList = await _ParameterListManager.UpdateParameterListAsync(parameterList.ParameterListId, code, name, description);
                }

                // Fields are installed before items, because each item's values follow the field
                // definitions.
                await installFieldsAsync(parameterList, fieldDefinitions, activityHandler, context);

                await installItemsAsync(parameterList, fieldDefinitions, activityHandler, context);
            }
            catch (Exception e)
            {
                _Logger.Error(e, "An exception occured when installing a ParameterList!");
                // Rethrows the original exception unchanged after logging it.
                throw;
            }
        }

        /// <summary>
        /// Adds fields that are not yet stored, updates those that already exist, and deletes
        /// stored fields that are no longer defined. Names are matched without regard to case.
        /// </summary>
        private async Task installFieldsAsync(ParameterList parameterList, List<Dictionary<string, object>> fieldDefinitions, ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // create fields
            parameterList = await _ParameterListManager.GetParameterListByIdAsync(parameterList.ParameterListId, true);
            // remove existing fields that are not defined in the field definition
            foreach (var fd in fieldDefinitions)
            {
                // A field definition without a "Name", "Description" or "DataType" entry, or with
                // a null value for one of them, makes this fail before any change is made for that
                // entry.
                string fdName = fd["Name"].ToString();
                string fdDescription = fd["Description"].ToString();
                string fdDataType = fd["DataType"].ToString();

                // The type name from the definition is turned into a Type by the manager, not by
                // this class.
                Type dataType = _ParameterListManager.ResolveDataType(fdDataType);

                string allowedValues;
                // check if there are allowed values, only relevant for string datatypes
                allowedValues = null;
                if (fd.ContainsKey("AllowedValues"))
                {
                    // The stored value must really be a List<string>; ["Low","High"] becomes
                    // "Low,High", and an absent key leaves allowedValues null.
                    List<string> liAllowedValues = (List<string>)fd["AllowedValues"];
                    allowedValues = String.Join(",", liAllowedValues);
                }

                // Looks up the stored field with the same name, ignoring case, so "price" and
                // "Price" count as the same field and the existing one is updated, not duplicated.
                ParameterListField existingField = parameterList.Fields.FirstOrDefault(f => f.Name.Equals(fdName, StringComparison.InvariantCultureIgnoreCase));

                if (existingField == null)
                {
                    await _ParameterListManager.AddParameterListFieldAsync(parameterList.ParameterListId, fdName, fdDescription, dataType, allowedValues);
                }
                else
                {
                    await _ParameterListManager.UpdateParameterListFieldAsync(parameterList.ParameterListId, existingField.ParameterListFieldId, fdName, fdDescription, dataType, allowedValues);
                }
            }

            // Uses the Fields collection fetched at the start of the method; a stored field is
            // kept if any definition has the same name, ignoring case.
            List<ParameterListField> fieldsToRemove = parameterList.Fields.Where(f => !fieldDefinitions.Select(fd => fd["Name"].ToString()).ToList().Contains(f.Name, StringComparer.InvariantCultureIgnoreCase)).ToList();
            // The delete call is skipped when there is nothing to remove.
            if (fieldsToRemove.Count > 0)
            {
                await _ParameterListManager.DeleteParameterListFieldsAsync(parameterList.ParameterListId, fieldsToRemove.Select(f => f.ParameterListFieldId).ToList());
            }
        }

        /// <summary>
        /// Builds the target items from the CSV file, then either replaces every stored item or
        /// reconciles by primary key. Any error is wrapped in one outer exception.
        /// </summary>
        private async Task installItemsAsync(ParameterList parameterList, List<Dictionary<string, object>> fieldDefinitions, ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                // Stays empty when no file location is set, and in that case the steps below
                // remove all stored items.
                List<Dictionary<string, object>> itemsList = new List<Dictionary<string, object>>();

                // get items from file
                if (!String.IsNullOrWhiteSpace(itemsFileName) && itemsFileName.Contains("://")) // a valid VELVERO URI
                {
                    _Logger.Verbose("Loading items from file {FilePath}.", itemsFileName);
                    // The whole file is loaded into memory as a byte array and read from a
                    // MemoryStream.
                    var csvFi = await activityHandler.GetFileFromFilesystemAsync(itemsFileName, context);
                    using (var ms = new MemoryStream(csvFi.Data))
                    {
                        // Passing true lets the reader detect the encoding from a byte order mark.
                        using (var sr = new StreamReader(ms, true))
                        {
                            // Comma-separated with a header row; the null MissingFieldFound and
                            // BadDataFound callbacks stop CsvHelper from throwing on short rows or
                            // badly quoted fields.
                            var csvConfig = new CsvHelper.Configuration.Configuration()
                            {
                                Delimiter = ",",
                                Encoding = Encoding.UTF8,
                                HasHeaderRecord = true,
                                MissingFieldFound = null,
                                BadDataFound = null
                            };
                            // Resets the stream to the start before the CSV reader takes over the
                            // StreamReader.
                            ms.Seek(0, SeekOrigin.Begin);
                            using (var csvReader = new CsvReader(sr, csvConfig))
                            {
                                if (csvConfig.HasHeaderRecord)
                                {
                                    // The first row is read and used as the header; it is not
                                    // imported as an item.
                                    csvReader.Read();
                                    csvReader.ReadHeader();
                                }

                                while (csvReader.Read())
                                {
                                    Dictionary<string, object> item = new Dictionary<string, object>();
                                    // Columns are mapped by position, not by header name: column i
                                    // gets the name of the i-th field definition, so the CSV
                                    // column order must match the "Fields" order.
                                    for (int i = 0; i < csvReader.Context.HeaderRecord.Length; i++)
                                    {
                                        string fieldName = fieldDefinitions[i]["Name"].ToString();
                                        string value = csvReader.GetField(i);
                                        // Values stay strings; any conversion to the field's data
                                        // type is left to the manager.
                                        item.Add(fieldName, value);
                                    }
                                    itemsList.Add(item);
                                }
                            }
                        }
                    }
                }

                // if there is no primary key defined ...
                if (this.primaryKey.Count == 0)
                {
                    // ... then just delete existing items and add the new ones, regardless of whether the parameter list to install is new or not
                    {
                        // delete existing items
                        var existingItems = await _ParameterListManager.GetAllParameterListItemsAsync(parameterList.ParameterListId);
                        // All stored items are deleted before the new ones are added, so an item's
                        // identity is not kept between installations without a primary key.
                        await _ParameterListManager.DeleteParameterListItemsAsync(parameterList.ParameterListId, existingItems.Select(i => i.ParameterListItemId).ToList());

                        // install new items
                        for (int itemIndex = 0; itemIndex < itemsList.Count; itemIndex++)
                        {
                            // The item's values go in dictionary order, and its position in the
                            // file becomes its sort order.
                            object[] values = itemsList[itemIndex].Select(kv => kv.Value).ToArray();
                            // add item
                            await _ParameterListManager.AddParameterListItemAsync(parameterList.ParameterListId, itemIndex, values);
                        }
                    }
                }
                else
                {
                    // get imported items keyed by their primary key
                    for (int i = 0; i < itemsList.Count; i++)
                    {
                        // Each item is tagged with its row index (the third data row gets 2) so
                        // that the new order survives the lookups by key below.
                        itemsList[i]["__Sort"] = i; // "__Sort" is a temporary key to capture the new sort value
                    }
                    // Builds each key by joining the primary key values with "|"; with PrimaryKey
                    // ["Region","Tier"], a row with Region "EU" and Tier "A" gets the key "EU|A".
                    // Two rows with the same key make ToDictionary throw.
                    var keyedItems = itemsList.ToDictionary(itm => { string key = ""; foreach (var pkf in primaryKey) { if (key.Length > 0) { key += "|"; } key += itm[pkf].ToString(); } return key; }, itm => itm);

                    var existingItems = await _ParameterListManager.GetAllParameterListItemsAsync(parameterList.ParameterListId);
                    // Stored items get the same kind of key through their indexer by field name,
                    // so both sides can be compared.
                    var keyedExistingItems = existingItems.ToDictionary(itm => { string key = ""; foreach (var pkf in primaryKey) { if (key.Length > 0) { key += "|"; } key += itm[pkf].ToString(); } return key; }, itm => itm);

                    // update the existing items or add new items and remove missing items
                    var existingItemsToUpdate = keyedExistingItems.Where(itm => keyedItems.Keys.Any(k => k.Equals(itm.Key, StringComparison.InvariantCultureIgnoreCase))).ToList();
                    foreach (var itemToUpdate in existingItemsToUpdate)
                    {
                        if (!keyedItems.Any(ki => ki.Key.Equals(itemToUpdate.Key, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            throw new Exception("Couldn't find an item with the key: " + itemToUpdate.Key);
                        }
                        var matchingItem = keyedItems.FirstOrDefault(ki => ki.Key.Equals(itemToUpdate.Key, StringComparison.InvariantCultureIgnoreCase));
                        var matchingItemValues = matchingItem.Value.Where(v => v.Key != "__Sort").Select(v => v.Value).ToArray(); // skip the temporary meta field "__Sort"
                        // Updates the item in place with the file's values and new sort position,
                        // and keeps its current IsActive flag.
                        await _ParameterListManager.UpdateParameterListItemAsync(parameterList.ParameterListId, itemToUpdate.Value.ParameterListItemId, (int)matchingItem.Value["__Sort"], itemToUpdate.Value.IsActive, matchingItemValues); // override sorting with new value in temporary meta field "__Sort"
                    }

                    // add new items
                    var itemsToAdd = keyedItems.Where(itm => !keyedExistingItems.Keys.Any(k => k.Equals(itm.Key, StringComparison.InvariantCultureIgnoreCase))).ToList();

                    foreach (var itemToAdd in itemsToAdd)
                    {
                        // Strips the "__Sort" helper entry so that only field values are stored.
                        object[] values = itemToAdd.Value.Where(v => v.Key != "__Sort").Select(v => v.Value).ToArray(); // skip the temporary meta field "__Sort"
                        var sortOrder = (int)itemToAdd.Value["__Sort"]; // get the temporary meta field "__Sort" for the new desired sort order
                        await _ParameterListManager.AddParameterListItemAsync(parameterList.ParameterListId, sortOrder, values);
                    }

                    // remove any excess item that is not anymore in the list to import
                    var excessItems = keyedExistingItems.Where(itm => !keyedItems.Keys.Any(k => k.Equals(itm.Key, StringComparison.InvariantCultureIgnoreCase))).ToList();

                    foreach (var excessItem in excessItems)
                    {
                        // Deletes one item per call, unlike the bulk delete used when there is no
                        // primary key.
                        await _ParameterListManager.DeleteParameterListItemAsync(parameterList.ParameterListId, excessItem.Value.ParameterListItemId);
                    }
                }
            }
            catch (Exception e)
            {
                // Wraps any failure, including a duplicate key or a missing column, with the
                // original exception as the inner exception.
                throw new Exception("An exception occucred while installing parameter list items!", e);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It assigns the fields in order and
        /// throws ArgumentException at the first invalid input, which leaves the earlier fields
        /// updated.
        /// </summary>
        private Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            var inputs = activityHandler.Activity.Inputs;
            // Any value that is not a string makes these casts throw InvalidCastException, not
            // ArgumentException.
            globalId = (string)inputs["GlobalId"];
            if (string.IsNullOrWhiteSpace(globalId))
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");

            code = (string)inputs["Code"];
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Cannot be null or empty string.", "inputs.code");

            name = (string)inputs["Name"];
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Cannot be null or empty string.", "inputs.name");

            description = (string)inputs["Description"];

            // Must be a List<Dictionary<string, object>>; the primary key check below reads it, so
            // it is expected to be non-null.
            fieldDefinitions = (List<Dictionary<string, object>>)inputs["Fields"];

            if (inputs.ContainsKey("PrimaryKey"))
            {
                primaryKey = (List<string>)inputs["PrimaryKey"];
            }
            else
            {
                // An empty list selects the replace-all strategy in installItemsAsync.
                primaryKey = new List<string>(); // empty list
            }

            // check that all fields defined as part of the primary key actually exist as fields in the field definition
            List<string> missingPrimaryKeyFields = new List<string>();
            foreach (var pkField in primaryKey)
            {
                // The check ignores case, so a primary key field named "region" is accepted for a
                // field defined as "Region".
                if (!fieldDefinitions.Any(f => f["Name"].ToString().Equals(pkField, StringComparison.InvariantCultureIgnoreCase)))
                {
                    missingPrimaryKeyFields.Add(pkField);
                }
            }

            if (missingPrimaryKeyFields.Count > 0)
            {
                // All missing names are reported together, for example "Region, Tier".
                throw new ArgumentException("The following fields defined as primary key fields are missing in the fields definition of the parameter list: " + String.Join(", ", missingPrimaryKeyFields), "inputs.primaryKey");
            }

            // get optionally defined items file name
            if (inputs.ContainsKey("Items"))
            {
                // The field is assigned only when the input exists.
                itemsFileName = (string)inputs["Items"];
            }

            // optionally defined conflict resolution, defaults to overwrite if not specified
            conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;

            // Returns a completed task so that callers can await it like the other steps.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Must run after ExtractInputsAsync, because the parameter names are built from globalId.
        /// A run parameter "&lt;globalId&gt;.Code" or "&lt;globalId&gt;.Name" replaces the
        /// extracted value without any blank check.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // check for code and name overwrites
            string codeParameterName = this.globalId + ".Code";
            string nameParameterName = this.globalId + ".Name";

            if (context.HasParameter(codeParameterName))
            {
                // The parameter value must be a string, or the cast throws.
                this.code = (string)context.GetParameter(codeParameterName).Value;
            }

            if (context.HasParameter(nameParameterName))
            {
                this.name = (string)context.GetParameter(nameParameterName).Value;
            }

            // Leaves description, fields and conflictResolution untouched; only the code and the
            // name can be overridden here.
            return Task.CompletedTask;
        }
    }
}
