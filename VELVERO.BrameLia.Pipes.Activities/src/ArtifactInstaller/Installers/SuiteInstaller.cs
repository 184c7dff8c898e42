/*
 * Installs a suite with a control script, or reports beforehand what installing it would do.
 * Suites are matched by name. ValidateAsync and ExecuteAsync both call ExtractInputsAsync to fill
 * the fields from the activity inputs. They then call ApplyParametersAsync, which lets a parameter
 * named globalId plus ".Name" replace the name, and look up an existing suite by that name.
 * Validation maps a clash to an error, a warning or an input request; for New it proposes a free
 * numbered name under that same parameter key. Execution fails, skips, updates or creates, and the
 * success message is logged only after an update or a create.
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
    using VELVERO.BrameLia.Server.Engine.Services;

    using Serilog;

    /// <summary>
    /// Installs or validates installation of a <see cref="Domain.Suite"/>.
    /// </summary>
    public class SuiteInstaller : IArtifactInstaller
    {
        /// <summary>
        /// Used for logging.
        /// </summary>
        private readonly ILogger _Logger;

        /// <summary>
        /// Is used to access <see cref="Server.Domain.Suite"/> from the database.
        /// </summary>
        private readonly ISuiteService _SuiteService;

        /// <summary>
        /// Holds the globalId of the <see cref="Domain.Suite"/>.
        /// </summary>
        private string globalId;

        /// <summary>
        /// Holds the name of the <see cref="Domain.Suite"/>.
        /// </summary>
        private string name;

        /// <summary>
        /// Holds the description of the <see cref="Domain.Suite"/>.
        /// </summary>
        private string description;

        /// <summary>
        /// Holds the code of the <see cref="Domain.Suite"/>.
        /// </summary>
        private string controlScript;

        /// <summary>
        /// The conflict resolution which is to be applied if already a <see cref="Domain.Suite"/> with the same <see cref="globalId"/> exists.
        /// </summary>
        private ConflictResolution conflictResolution;

        /// <summary>
        /// Initializes a new instance of the <see cref="SuiteInstaller"/> class.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="suiteService"></param>
        public SuiteInstaller(ILogger logger, ISuiteService suiteService)
        {
            this._Logger = logger;
            this._SuiteService = suiteService;
        }

        /// <summary>
        /// Validates the installation of a <see cref="ArtifactType.Suite"/>.
        /// </summary>
        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // A failure while reading inputs, such as a blank GlobalId or Name or a null
            // ControlScript, is returned as one INPUT_ERROR. globalId may be null or left over
            // from an earlier call.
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
                                                        ArtifactType = ArtifactType.Suite,
                                                        GlobalId = this.globalId,
                                                        Code = "INPUT_ERROR",
                                                        Message = "Error when exracting activity inputs.",
                                                        Exception = ex
                                                    }
                                            }
                           };
            }

            // The name parameter is applied before the lookup, so a name supplied under globalId
            // plus ".Name" is the one checked for a clash.
            await this.ApplyParametersAsync(activityHandler, context);
            this._Logger.Information("Validating Suite {GlobalId}.", this.globalId);
            var result = new ArtifactInstallerValidationResult
                             {
                                 Name = activityHandler.Activity.Name, 
                                 ArtifactType = ArtifactType.Suite, 
                                 ArtifactGlobalId = this.globalId, 
                                 ArtifactName = this.name, 
                                 ArtifactDescription = this.description, 
                             };
            // Suites clash by name only; globalId plays no part in the lookup.
            var existingSuite = await this._SuiteService.GetSuiteByNameAsync(this.name, false, false);
            if (existingSuite != null)
            {
                // Fail gives an error and Overwrite and Skip give warnings. New gives a text
                // request for a new name, and Ask gives a three-way selection.
                switch (this.conflictResolution)
                {
                    case ConflictResolution.Fail:
                        result.AddError("FAIL", "A suite with the same name already exists. The installer will fail if you proceed with the installation.");
                        break;
                    case ConflictResolution.Overwrite:
                        result.AddWarning("OVERWRITE", "A suite with the same name already exists. The installer will overwrite it if you proceed with the installation.");
                        break;
                    case ConflictResolution.New:
                        if (existingSuite != null)
                        {
                            // Proposes the first free name by appending _001, _002 and so on. For
                            // "Nightly" with "Nightly_001" taken, the loop stops at "Nightly_002".
                            // After 998 tries, the last candidate "Nightly_998" is kept.
                            var newName = existingSuite.Name;
                            for (var number = 1; number < 999; number++)
                            {
                                newName = $"{existingSuite.Name}_{number.ToString("#000")}";
                                var existingSuiteByNewName = await this._SuiteService.GetSuiteByNameAsync(newName, false, false);
                                if (existingSuiteByNewName == null)
                                {
                                    break;
                                }
                            }

                            // The request key, globalId plus ".Name", is the parameter
                            // ApplyParametersAsync reads. The clashing name and the proposed name
                            // are passed last.
                            result.AddInputRequest(InputType.Text, "A suite with the same name already exists. The installer will create a new suite with a new name. Please enter the name of the new suite.", this.globalId + ".Name", "Name", "Enter a name for the new suite.", "NAME", "ALREADYEXISTS", 3, 100, null, null, null, existingSuite.Name, newName);
                        }

                        break;
                    case ConflictResolution.Skip:
                        result.AddWarning("SKIP", "A suite with the same name already exists. The installer will skip installing the datasource if you proceed with the installation.");
                        break;
                    case ConflictResolution.Ask:
                        result.AddInputRequest(InputType.Selection, "A suite with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.", this.globalId + ".Update", "Conflict Resolution", "A suite with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.", "INPUT_REQUEST", null, null, null, null, null, new List<InputOption> { new InputOption { Id = "Overwrite", Label = "Overwrite existing suite", Order = 1 }, new InputOption { Id = "New", Label = "Create a new suite", Order = 2 }, new InputOption { Id = "Skip", Label = "Skip installation of suite", Order = 3 } });
                        break;
                }
            }

            return result;
        }

        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Failures are logged with the exception and rethrown unchanged, so the conflict
            // exceptions below are logged twice.
            try
            {
                await this.ExtractInputsAsync(activityHandler, context);
                await this.ApplyParametersAsync(activityHandler, context);
                this._Logger.Information("Installing Suite {GlobalId}.", this.globalId);
                // The lookup is repeated at execution time, using the name after any parameter
                // override.
                var existingSuite = await this._SuiteService.GetSuiteByNameAsync(this.name, false, false);
                if (existingSuite != null)
                {
                    // Only Fail, Skip and Overwrite are handled. New and Ask reach the else branch
                    // and throw.
                    if (this.conflictResolution == ConflictResolution.Fail)
                    {
                        var message = $"A suite with the name '{this.name}' already exists and the installer is configured to fail in such a case!";
                        this._Logger.Error(message);
                        throw new Exception(message);
                    }

                    if (this.conflictResolution == ConflictResolution.Skip)
                    {
                        this._Logger.Information("The suite installation is skipped, because a suite with the name '{Name}' already exists and the installer is configured to skip in such a case!", this.name);
                        // Returning here also skips the success message at the end of the method.
                        return;
                    }

                    if (this.conflictResolution == ConflictResolution.Overwrite)
                    {
                        this._Logger.Information("Updating already existing Suite {SuiteId}", existingSuite.SuiteId);
                        // This branch does not return, so it falls through to the success log. The
                        // existing suite id is passed together with the new name, description,
                        // control script and globalId.
                        await this._SuiteService.UpdateSuiteAsync(existingSuite.SuiteId, this.name, this.description, this.controlScript, this.globalId);
                    }
                    else
                    {
                        var message = $"A suite with the name '{this.name}' already exists and the conflict resolution '{this.conflictResolution}' couldn't be applied!";
                        this._Logger.Error(message);
                        throw new Exception(message);
                    }
                }
                else
                {
                    this._Logger.Debug("Creating Suite {name}.", this.name);
                    // The argument order differs from the update call: name, globalId,
                    // description, then control script.
                    await this._SuiteService.CreateSuiteAsync(this.name, this.globalId, this.description, this.controlScript);
                }
            }
            catch (Exception ex)
            {
                this._Logger.Error(ex, "An exception occured when installing a Suite!");
                throw;
            }

            // Reached only after a completed update or create, because Skip returns earlier and
            // every failure is rethrown.
            this._Logger.Information("Suite {GlobalId} successfully installed.", this.globalId);
        }

        /// <summary>
        /// Extracts inputs from activity's configuration.
        /// </summary>
        private async Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            var inputs = activityHandler.Activity.Inputs;
            this.globalId = (string)inputs["GlobalId"];
            // GlobalId and Name must be non-blank, so a whitespace-only value throws just like
            // null.
            if (string.IsNullOrWhiteSpace(this.globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            this.name = (string)inputs["Name"];
            if (string.IsNullOrWhiteSpace(this.name))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.name");
            }

            this.description = (string)inputs["Description"];
            this.controlScript = (string)inputs["ControlScript"];
            // A control script containing "://" is treated as a file location and replaced by the
            // file's UTF-8 contents. A null script makes Contains throw, which validation reports
            // as INPUT_ERROR.
            if (this.controlScript.Contains("://"))
            {
                this._Logger.Verbose("Loading controlScript from file {FilePath}.", this.controlScript);
                var file = await activityHandler.GetFileFromFilesystemAsync(this.controlScript, context);
                this.controlScript = Encoding.UTF8.GetString(file.Data);
            }

            // The default is Overwrite when the key is absent. New is accepted and handled by
            // ValidateAsync.
            this.conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;
        }

        /// <summary>
        /// Applies parameters to activity's configuration.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // For GlobalId "abc" the override is read from parameter "abc.Name"; if that parameter
            // is absent, the input name stays.
            var nameParameterName = this.globalId + ".Name";
            if (context.HasParameter(nameParameterName))
            {
                this.name = (string)context.GetParameter(nameParameterName).Value;
            }

            return Task.CompletedTask;
        }
    }
}
