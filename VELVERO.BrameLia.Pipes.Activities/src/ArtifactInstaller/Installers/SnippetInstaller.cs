/*
 * Installs a code snippet from an artifact installer activity, or reports beforehand what
 * installing it would do. ValidateAsync and ExecuteAsync share one sequence. ExtractInputsAsync
 * fills the fields from the activity inputs, ApplyParametersAsync lets run parameters keyed by
 * globalId replace code, name and category, and the snippet is then looked up by code and by name.
 * A match on either one counts as a conflict. Validation turns the conflict into an error, a
 * warning or input requests; for New it proposes a free numbered code or name under the same keys
 * ApplyParametersAsync reads. Execution fails, skips, updates the matched snippet or creates a new
 * one.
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
    using VELVERO.BrameLia.Server.Engine.Snippets;

    using Serilog;

    /// <summary>
    /// Installs or validates installation of a <see cref="Domain.Snippet"/>.
    /// </summary>
    public class SnippetInstaller : IArtifactInstaller
    {
        /// <summary>
        /// Used for logging.
        /// </summary>
        private readonly ILogger _Logger;

        /// <summary>
        /// Is used to access <see cref="Server.Domain.Snippet"/> from the database.
        /// </summary>
        private readonly ISnippetManager _SnippetManager;

        /// <summary>
        /// Holds the globalId of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private string globalId;

        /// <summary>
        /// Holds the code of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private string code;

        /// <summary>
        /// Holds the name of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private string name;

        /// <summary>
        /// Holds the description of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private string description;

        /// <summary>
        /// Holds the code of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private string body;

        /// <summary>
        /// Holds the Id of the snippet category of the <see cref="Domain.Snippet"/>.
        /// </summary>
        private int snippetCategoryId;

        /// <summary>
        /// The conflict resolution which is to be applied if already a <see cref="Domain.Snippet"/> with the same <see cref="globalId"/> exists.
        /// </summary>
        private ConflictResolution conflictResolution;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnippetInstaller"/> class.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="snippetManager"></param>
        public SnippetInstaller(ILogger logger, ISnippetManager snippetManager)
        {
            this._Logger = logger;
            this._SnippetManager = snippetManager;
        }

        /// <summary>
        /// Validates the installation of a <see cref="ArtifactType.Snippet"/>.
        /// </summary>
        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // A failure while reading inputs, such as a blank GlobalId, Code or Name, a null body
            // or a category that is not a boxed int, is returned as one INPUT_ERROR. globalId may
            // be null or left over from an earlier call.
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
                                                        ArtifactType = ArtifactType.Snippet,
                                                        GlobalId = this.globalId,
                                                        Code = "INPUT_ERROR",
                                                        Message = "Error when exracting activity inputs.",
                                                        Exception = ex
                                                    }
                                            }
                           };
            }

            // Parameters are applied after extraction, so a code, name or category supplied for
            // this globalId replaces the input value before the lookups below.
            await this.ApplyParametersAsync(activityHandler, context);
            this._Logger.Information("Validating Snippet {GlobalId}.", this.globalId);
            var result = new ArtifactInstallerValidationResult
                             {
                                 Name = activityHandler.Activity.Name, 
                                 ArtifactType = ArtifactType.Snippet, 
                                 ArtifactGlobalId = this.globalId, 
                                 ArtifactName = this.name, 
                                 ArtifactDescription = this.description, 
                             };
            // The payload receives the code as it stands after any parameter override.
            result.Payload.Add("Code", this.code);
            // Both lookups always run, and a code match and a name match may point to two
            // different snippets.
            var existingSnippetByCode = await this._SnippetManager.GetSnippetByCodeAsync(this.code, false);
            var existingSnippetByName = await this._SnippetManager.GetSnippetByNameAsync(this.name, false);
            if (existingSnippetByCode != null || existingSnippetByName != null)
            {
                // Fail gives an error and Overwrite and Skip give warnings. New gives one text
                // request per clashing field, and Ask gives a three-way selection.
                switch (this.conflictResolution)
                {
                    case ConflictResolution.Fail:
                        result.AddError("FAIL", "A snippet with the same name and or code already exists. The installer will fail if you proceed with the installation.");
                        break;
                    case ConflictResolution.Overwrite:
                        result.AddWarning("OVERWRITE", "A snippet with the same name and or code already exists. The installer will overwrite it if you proceed with the installation.");
                        break;
                    case ConflictResolution.New:
                        if (existingSnippetByCode != null)
                        {
                            // Candidates append an underscore and a three-digit counter to the
                            // existing code. For "ABC" the loop tries "ABC_001", then "ABC_002",
                            // and so on, stopping at the first code no snippet has. number runs
                            // from 1 to 998, so if every candidate is taken, newCode is left at
                            // "ABC_998".
                            var newCode = existingSnippetByCode.Code;
                            for (var number = 1; number < 999; number++)
                            {
                                newCode = $"{existingSnippetByCode.Code}_{number.ToString("#000")}";
                                var existingSnippetByNewCode = await this._SnippetManager.GetSnippetByCodeAsync(newCode, false);
                                if (existingSnippetByNewCode == null)
                                {
                                    break;
                                }
                            }

                            // The request is keyed as globalId plus ".Code", which is the
                            // parameter name ApplyParametersAsync reads. The clashing code and the
                            // proposed code are passed as the last two arguments.
                            result.AddInputRequest(InputType.Text, "A snippet with the same code already exists. The installer will create a new one if you proceed with the installation. Please enter the new code for the new snippet.", this.globalId + ".Code", "Code", "Enter a code for the new snippet.", "CODE", "ALREADYEXISTS", 3, 100, null, null, null, existingSnippetByCode.Code, newCode);
                        }

                        if (existingSnippetByName != null)
                        {
                            // The name gets the same numbering as the code: "Intro" becomes
                            // "Intro_001" unless that name is taken, then "Intro_002", and so on.
                            var newName = existingSnippetByName.Name;
                            for (var number = 1; number < 999; number++)
                            {
                                newName = $"{existingSnippetByName.Name}_{number.ToString("#000")}";
                                var existingSnippetByNewName = await this._SnippetManager.GetSnippetByNameAsync(newName, false);
                                if (existingSnippetByNewName == null)
                                {
                                    break;
                                }
                            }

                            // Keyed as globalId plus ".Name" to match the name parameter read by
                            // ApplyParametersAsync. When both code and name clash, the result
                            // holds two requests.
                            result.AddInputRequest(InputType.Text, "A snippet with the same name already exists. The installer will create a new one if you proceed with the installation. Please enter the new name for the new snippet.", this.globalId + ".Name", "Name", "Enter a name for the new snippet.", "NAME", "ALREADYEXISTS", 3, 100, null, null, null, existingSnippetByName.Name, newName);
                        }

                        break;
                    case ConflictResolution.Skip:
                        result.AddWarning("SKIP", "A snippet with the same name and or code already exists. The installer will skip installing it if you proceed with the installation.");
                        break;
                    case ConflictResolution.Ask:
                        // Unlike the script method installer, this selection offers New alongside
                        // Overwrite and Skip.
                        result.AddInputRequest(InputType.Selection, "A snippet with the same name or code already exists. Choose whether you want to overwrite it, create a new one with a new name and code, or to skip it.", this.globalId + ".Update", "Conflict Resolution", "A snippet with the same name or code already exists. Choose whether you want to overwrite it, create a new one with a new name and code, or to skip it.", "INPUT_REQUEST", null, null, null, null, null, new List<InputOption> { new InputOption { Id = "Overwrite", Label = "Overwrite existing snippet", Order = 1 }, new InputOption { Id = "New", Label = "Create a new snippet", Order = 2 }, new InputOption { Id = "Skip", Label = "Skip installation of snippet", Order = 3 } });
                        break;
                }
            }

            return result;
        }

        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Every failure is logged with its exception and rethrown unchanged, so the conflict
            // exceptions below are logged twice.
            try
            {
                await this.ExtractInputsAsync(activityHandler, context);
                await this.ApplyParametersAsync(activityHandler, context);
                this._Logger.Information("Installing Snippet {GlobalId}.", this.globalId);

                // The lookups use code and name after parameter overrides. A replacement code and
                // name that are both free therefore lead to the create branch.
                var existingSnippetByCode = await this._SnippetManager.GetSnippetByCodeAsync(this.code, false);
                var existingSnippetByName = await this._SnippetManager.GetSnippetByNameAsync(this.name, false);
                if (existingSnippetByCode != null || existingSnippetByName != null)
                {
                    // Only Fail, Skip and Overwrite are handled. New and Ask pass these checks and
                    // end in the exception after them.
                    if (this.conflictResolution == ConflictResolution.Fail)
                    {
                        var message = $"A snippet with the code '{this.code}' or name '{this.name}' already exists and the installer is configured to fail in such a case!";
                        this._Logger.Error(message);
                        throw new Exception(message);
                    }

                    if (this.conflictResolution == ConflictResolution.Skip)
                    {
                        this._Logger.Information("The snippet installation is skipped, because a snippet with the code '{Code}' or name '{Name}' already exists and the installer is configured to skip in such a case!", this.code, this.name);
                        return;
                    }

                    if (this.conflictResolution == ConflictResolution.Overwrite)
                    {
                        // A code match wins over a name match. If code and name hit different
                        // snippets, only the snippet found by code is updated, and it receives
                        // every new value, including name and category.
                        var existingSnippet = existingSnippetByCode ?? existingSnippetByName;
                        this._Logger.Information("Updating already existing Snippet {SnippetId}", existingSnippet.SnippetId);
                        await this._SnippetManager.UpdateSnippetAsync(existingSnippet.SnippetId, this.code, this.name, this.description, this.body, this.snippetCategoryId);
                        return;
                    }

                    var unresolvedMessage = $"A snippet with the code '{this.code}' or name '{this.name}' already exists and the conflict resolution '{this.conflictResolution}' could not be applied!";
                    this._Logger.Error(unresolvedMessage);
                    throw new Exception(unresolvedMessage);
                }
                else
                {
                    this._Logger.Debug("Creating Snippet {Code}.", this.code);
                    // Without a clash, the snippet is created from globalId, code, name,
                    // description, body and category.
                    await this._SnippetManager.CreateSnippetAsync(this.globalId, this.code, this.name, this.description, this.body, this.snippetCategoryId);
                }
            }
            catch (Exception ex)
            {
                this._Logger.Error(ex, "An exception occured when installing a Snippet!");
                throw;
            }
        }

        /// <summary>
        /// Extracts inputs from activity's configuration.
        /// </summary>
        private async Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            var inputs = activityHandler.Activity.Inputs;
            // Each text input is cast directly. GlobalId, Code and Name must be non-blank, so a
            // whitespace-only value throws just like null.
            this.globalId = (string)inputs["GlobalId"];
            if (string.IsNullOrWhiteSpace(this.globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            this.code = (string)inputs["Code"];
            if (string.IsNullOrWhiteSpace(this.code))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.code");
            }

            this.name = (string)inputs["Name"];
            if (string.IsNullOrWhiteSpace(this.name))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.name");
            }

            this.description = (string)inputs["Description"];
            this.body = (string)inputs["Body"];
            // A body containing "://" is treated as a file location and replaced by the file's
            // UTF-8 contents. A null body makes Contains throw.
            if (this.body.Contains("://"))
            {
                this._Logger.Verbose("Loading body from file {FilePath}.", this.body);
                var file = await activityHandler.GetFileFromFilesystemAsync(this.body, context);
                this.body = Encoding.UTF8.GetString(file.Data);
            }

            // This is an unboxing cast, so the value must be a boxed int exactly. A long or a
            // string throws InvalidCastException, unlike the Convert.ToInt32 used for the
            // parameter override.
            this.snippetCategoryId = (int)inputs["SnippetCategoryId"];
            // The default is Overwrite when the key is absent. New is accepted here, unlike in the
            // script method installer.
            this.conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;
        }

        /// <summary>
        /// Applies parameters to activity's configuration.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Parameter names are globalId plus a suffix: for GlobalId "abc" they are "abc.Code",
            // "abc.Name" and "abc.SnippetCategoryId". The first two match the keys of the input
            // requests built in ValidateAsync.
            var codeParameterName = this.globalId + ".Code";
            var nameParameterName = this.globalId + ".Name";
            var snippetCategoryIdParameterName = this.globalId + ".SnippetCategoryId";
            // Only parameters that are present replace a value; absent ones leave the input value
            // in place.
            if (context.HasParameter(codeParameterName))
            {
                this.code = (string)context.GetParameter(codeParameterName).Value;
            }

            if (context.HasParameter(nameParameterName))
            {
                this.name = (string)context.GetParameter(nameParameterName).Value;
            }

            if (context.HasParameter(snippetCategoryIdParameterName))
            {
                // Convert.ToInt32 accepts a numeric string or another numeric type, so "7" and 7L
                // both give 7.
                this.snippetCategoryId = Convert.ToInt32(context.GetParameter(snippetCategoryIdParameterName).Value);
            }

            return Task.CompletedTask;
        }
    }
}
