/*
 * Installs a user-defined script method from an artifact installer activity, or reports beforehand
 * what installing it would do. ValidateAsync and ExecuteAsync follow the same steps. First
 * ExtractInputsAsync fills the instance fields from the activity inputs, then ApplyParametersAsync
 * runs, and then an existing method is looked up by the name parsed from the body. On a name
 * clash, validation adds an error, a warning or a selection request, depending on the conflict
 * resolution. Execution instead fails, skips, updates the existing method or creates a new one.
 * Every call overwrites the shared fields, so concurrent calls on one instance would overwrite
 * each other's values.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
    using VELVERO.BrameLia.Pipes.Validation;
    using VELVERO.BrameLia.Server.Engine.Scripting;

    using Serilog;

    /// <summary>
    /// Installs or validates installation of a <see cref="Domain.ScriptMethod"/>.
    /// </summary>
    public class ScriptMethodInstaller : IArtifactInstaller
    {
        /// <summary>
        /// Used for logging.
        /// </summary>
        private readonly ILogger _Logger;

        /// <summary>
        /// Is used to access user defined methods <see cref="Server.Domain.ScriptMethod"/> from the database.
        /// </summary>
        private readonly IScriptingManager _ScriptingManager;

        /// <summary>
        /// Holds the globalId of the <see cref="Domain.ScriptMethod"/>.
        /// </summary>
        private string globalId;

        /// <summary>
        /// Holds the name of the <see cref="Domain.ScriptMethod"/>.
        /// </summary>
        private string name;

        /// <summary>
        /// Holds the description of the <see cref="Domain.ScriptMethod"/>.
        /// </summary>
        private string description;

        /// <summary>
        /// Holds the code of the <see cref="Domain.ScriptMethod"/>.
        /// </summary>
        private string body;

        /// <summary>
        /// Holds a comma separated list of the imports of the <see cref="Domain.ScriptMethod"/>.
        /// </summary>
        private string imports;

        /// <summary>
        /// The conflict resolution which is to be applied if already a <see cref="Domain.ScriptMethod"/> with the same <see cref="globalId"/> exists.
        /// </summary>
        private ConflictResolution conflictResolution;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptMethodInstaller"/> class.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="scriptingManager"></param>
        public ScriptMethodInstaller(ILogger logger, IScriptingManager scriptingManager)
        {
            this._Logger = logger;
            this._ScriptingManager = scriptingManager;
        }

        /// <summary>
        /// Validates the installation of a <see cref="ArtifactType.ScriptMethod"/>.
        /// </summary>
        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Any failure while reading inputs, such as a wrong value type, a null body or a blank
            // GlobalId, is returned as a single INPUT_ERROR rather than thrown. globalId holds
            // whatever was assigned before the failure, so it can be null or the value left by an
            // earlier call.
            try
            {
                await this.ExtractInputsAsync(activityHandler, context);
            }
            catch (Exception ex)
            {
                return new ArtifactInstallerValidationResult
                           {
                               Errors = new List<ActivityValidationError>
                                            {
                                                new ArtifactInstallerValidationError
                                                    {
                                                        ArtifactType = ArtifactType.ScriptMethod,
                                                        GlobalId = this.globalId,
                                                        Code = "INPUT_ERROR",
                                                        Message = "Error when exracting activity inputs.",
                                                        Exception = ex
                                                    }
                                            }
                           };
            }

            // Called in the same order as in ExecuteAsync, so validation and execution see the
            // fields in the same state.
            await this.ApplyParametersAsync(activityHandler, context);
            this._Logger.Information("Validating ScriptMethod {GlobalId}.", this.globalId);
            // When no method with the name exists, the result is returned with only these identity
            // fields set.
            var result = new ArtifactInstallerValidationResult
                             {
                                 Name = activityHandler.Activity.Name, 
                                 ArtifactType = ArtifactType.ScriptMethod, 
                                 ArtifactGlobalId = this.globalId, 
                                 ArtifactName = this.name, 
                                 ArtifactDescription = this.description, 
                             };
            // Clashes are found by the name parsed from the body, not by globalId. Two artifacts
            // with different GlobalIds but the same method name therefore collide.
            var existingMethod = await this._ScriptingManager.GetScriptMethodByNameAsync(this.name, false);
            if (existingMethod != null)
            {
                // Fail gives a blocking error, Overwrite and Skip give warnings, and Ask gives a
                // selection request. Any value without a case adds nothing to the result.
                switch (this.conflictResolution)
                {
                    case ConflictResolution.Fail:
                        result.AddError("FAIL", "A userdefined method with the same name already exists. The installer will fail if you proceed with the installation.");
                        break;
                    case ConflictResolution.Overwrite:
                        result.AddWarning("OVERWRITE", "A userdefined method with the same name already exists. The installer will overwrite it if you proceed with the installation.");
                        break;
                    case ConflictResolution.New:
                        throw new Exception("The conflict resolution cannot be NEW.");
                    case ConflictResolution.Skip:
                        result.AddWarning("SKIP", "A userdefined method with the same name and or code already exists. The installer will skip installing it if you proceed with the installation.");
                        break;
                    case ConflictResolution.Ask:
                        // The request is keyed as globalId plus ".Update", so GlobalId "abc" gives
                        // "abc.Update". It offers Overwrite with Order 1 and Skip with Order 2.
                        result.AddInputRequest(InputType.Selection, "A userdefined method with the same name already exists. Choose whether you want to overwrite or skip it.", this.globalId + ".Update", "Conflict Resolution", "A userdefined method with the same name already exists. Choose whether you want to overwrite or skip it.", "INPUT_REQUEST", null, null, null, null, null, new List<InputOption> { new InputOption { Id = "Overwrite", Label = "Overwrite existing userdefined method", Order = 1 }, new InputOption { Id = "Skip", Label = "Skip installation of userdefined method", Order = 2 } });
                        break;
                }
            }

            return result;
        }

        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Every failure, including the conflict exceptions thrown below, is logged in the
            // catch and rethrown with its original stack trace. The conflict cases are therefore
            // logged twice.
            try
            {
                await this.ExtractInputsAsync(activityHandler, context);
                await this.ApplyParametersAsync(activityHandler, context);
                this._Logger.Information("Installing ScriptMethod {GlobalId}.", this.globalId);

                // The lookup is made again here instead of reusing the validation result, so
                // execution acts on the state at install time.
                var existingMethod = await this._ScriptingManager.GetScriptMethodByNameAsync(this.name, false);
                if (existingMethod != null)
                {
                    // Conflicts are checked against Fail, Skip and Overwrite in turn. Ask and any
                    // other value reach the final else and throw.
                    if (this.conflictResolution == ConflictResolution.Fail)
                    {
                        var message = $"A ScriptMethod with the name '{this.name}' already exists and the installer is configured to fail in such a case!";
                        this._Logger.Error(message);
                        throw new Exception(message);
                    }

                    if (this.conflictResolution == ConflictResolution.Skip)
                    {
                        this._Logger.Information("The ScriptMethod installation is skipped, because a ScriptMethod with the name '{Name}' already exists and the installer is configured to skip in such a case!", this.name);
                        return;
                    }

                    if (this.conflictResolution == ConflictResolution.Overwrite)
                    {
                        this._Logger.Information("Updating already existing ScriptMethod {ScriptMethodId}", existingMethod.ScriptMethodId);
                        // The update receives the existing method's id together with the new
                        // description, imports and body. Neither the name nor globalId is passed.
                        await this._ScriptingManager.UpdateScriptMethodAsync(existingMethod.ScriptMethodId, this.description, this.imports, this.body);
                        return;
                    }
                    else
                    {
                        var message = $"A ScriptMethod with the name '{this.name}' already exists and the conflict resolution '{this.conflictResolution}' couldn't be applied!";
                        this._Logger.Error(message);
                        throw new Exception(message);
                    }
                }
                else
                {
                    this._Logger.Debug("Creating ScriptMethod {Name}.", this.name);
                    // Without a clash, the method is created from globalId, description, imports
                    // and body. The parsed name is not passed separately.
                    await this._ScriptingManager.CreateScriptMethodAsync(this.globalId, this.description, this.imports, this.body);
                }
            }
            catch (Exception ex)
            {
                this._Logger.Error(ex, "An exception occured when installing a ScriptMethod!");
                throw;
            }
        }

        /// <summary>
        /// Extracts inputs from activity's configuration.
        /// </summary>
        private async Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Values are taken with direct casts, so a value of another type throws
            // InvalidCastException. ValidateAsync reports that as INPUT_ERROR, and ExecuteAsync
            // logs and rethrows it.
            var inputs = activityHandler.Activity.Inputs;
            this.globalId = (string)inputs["GlobalId"];
            if (string.IsNullOrWhiteSpace(this.globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            this.description = (string)inputs["Description"];
            this.body = (string)inputs["Body"];
            // A body containing the scheme separator "://" is treated as a file location. It is
            // replaced by that file's bytes decoded as UTF-8. A null body makes Contains throw.
            if (this.body.Contains("://"))
            {
                this._Logger.Verbose("Loading body from file {FilePath}.", this.body);
                var file = await activityHandler.GetFileFromFilesystemAsync(this.body, context);
                this.body = Encoding.UTF8.GetString(file.Data);
            }

            // Imports arrive as a List<String> and are stored comma-joined, so ["System",
            // "System.Linq"] becomes "System,System.Linq".
            var importsList = (List<String>)inputs["Imports"];
            this.imports = string.Join(",", importsList);
            // The name is parsed only after the body may have been replaced by file contents, so
            // it comes from the code actually installed. This name drives both conflict lookups.
            this.name = await this._ScriptingManager.ParseScriptMethodNameFromBodyAsync(this.body);
            // Without a ConflictResolution input the default is Overwrite, so an existing method
            // with the same name gets replaced.
            this.conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;
            // Rejecting New here stops both public methods before any lookup. During validation
            // the ArgumentException becomes an INPUT_ERROR.
            if (this.conflictResolution == ConflictResolution.New) // currently New conflict resolution is not supported
            {
                throw new ArgumentException("The value 'New' isn't allowed for conflict resolution.", "inputs.conflictResolution");
            }
        }

        /// <summary>
        /// Applies parameters to activity's configuration.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            return Task.CompletedTask;
        }
    }
}
