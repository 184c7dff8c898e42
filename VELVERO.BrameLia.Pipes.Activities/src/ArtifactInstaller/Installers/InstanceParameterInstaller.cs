/*
 * Validates and installs an instance parameter, which is a named value with a type and an
 * encryption flag stored on an instance that is looked up by name. ValidateAsync and ExecuteAsync
 * both extract the activity inputs into the instance fields first. They then look up the instance
 * and the parameter by name, treating NotExistsException as no existing parameter. Validation
 * turns a conflict into an error, a warning or a selection request. Execution fails, skips or
 * writes the value through SetInstanceParameterAsync, the same call for a new and an existing
 * parameter. ConflictResolution.New is rejected during extraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Services;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    public class InstanceParameterInstaller : IArtifactInstaller
    {
        /// <summary>
        /// These fields are set by ExtractInputsAsync on each validate or execute call and are read
        /// by the rest of that call.
        /// </summary>
        private string globalId;
        private string name;
        private string description;
        private string instance;

        /// <summary>
        /// Nothing here ties the value to the type; both are passed to the service unchanged.
        /// </summary>
        private object value;
        private ParameterType type;
        private bool isEncrypted;

        /// <summary>
        /// This is Overwrite when the input is absent; ExtractInputsAsync refuses New.
        /// </summary>
        private ConflictResolution conflictResolution;

        private readonly Serilog.ILogger _Logger;

        private readonly IInstanceService _InstanceService;

        public InstanceParameterInstaller(Serilog.ILogger logger, IInstanceService instanceService)
            : base()
        {
            _Logger = logger;
            _InstanceService = instanceService;
        }

        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                await ExtractInputsAsync(activityHandler, context);
            }
            catch (Exception ex)
            {
                // Extraction failures, including a New conflict resolution, come back as one
                // INPUT_ERROR instead of an exception.
                return new ArtifactInstallerValidationResult
                {
                    Errors = new List<ActivityValidationError>
                    {
                        new ArtifactInstallerValidationError
                        {
                             ArtifactType = ArtifactType.InstanceParameter,
                             GlobalId = globalId,
                             Code = "INPUT_ERROR",
                             Message = "Error when exracting activity inputs.",
                             Exception = ex
                        }
                    }
                };
            }

            await ApplyParametersAsync(activityHandler, context);

            _Logger.Information("Validating InstanceParameter {GlobalId}.", globalId);

            var result = new ArtifactInstallerValidationResult();
            result.Name = activityHandler.Activity.Name;

            result.ArtifactType = ArtifactType.InstanceParameter;
            result.ArtifactGlobalId = globalId;
            result.ArtifactName = name;
            result.ArtifactDescription = description;

            // The parameter is looked up within the instance named by the Instance input, so the
            // same parameter name on another instance is not a conflict.
            var instanceObj = await _InstanceService.GetInstanceByNameAsync(instance);

            InstanceParameter instanceParameter = null;

            // A missing parameter shows up as NotExistsException and is mapped to null, so its
            // absence leads to no findings instead of a failure.
            try
            {
                instanceParameter = await _InstanceService.GetInstanceParameterByNameAsync(instanceObj.InstanceId, name);
            }
            catch (NotExistsException)
            {
                instanceParameter = null;
            }

            if (instanceParameter != null)
            {
                // Fail adds an error, Overwrite and Skip add a warning, and Ask adds a request
                // with two options.
                switch (conflictResolution)
                {
                    case ConflictResolution.Fail:
                        {
                            result.AddError("FAIL", "An instance parameter with the same name already exists. The installer will fail if you proceed with the installation.");
                            break;
                        }
                    case ConflictResolution.Overwrite:
                        {
                            result.AddWarning("OVERWRITE", "An instance parameter with the same name already exists. The installer will overwrite it if you proceed with the installation.");
                            break;
                        }
                    case ConflictResolution.New:
                        {
                            throw new Exception("The conflict resolution cannot be NEW.");
                        }
                    case ConflictResolution.Skip:
                        {
                            result.AddWarning("SKIP", "An instance parameter with the same name already exists. The installer will skip installing it if you proceed with the installation.");
                            break;
                        }
                    case ConflictResolution.Ask:
                        {
                            // Only Overwrite and Skip are offered, in line with the refusal of
                            // New. The handler parses the chosen Id back into the
                            // ConflictResolution input.
                            result.AddInputRequest(
                                InputType.Selection,
                                "An instance parameter with the same name already exists. Choose whether you want to overwrite or skip it.",
                                $"{globalId}.Update",
                                "Conflict Resolution",
                                "An instance parameter with the same name already exists. Choose whether you want to overwrite or skip it.",
                                "INPUT_REQUEST",
                                options: new List<InputOption> { new InputOption { Id = "Overwrite", Label = "Overwrite existing instance parameter", Order = 1 }, new InputOption { Id = "Skip", Label = "Skip installation of instance parameter", Order = 2 } }
                                );
                            break;
                        }
                }
            }

            return result;
        }

        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                await ExtractInputsAsync(activityHandler, context);

                await ApplyParametersAsync(activityHandler, context);

                _Logger.Information("Installing InstanceParameter {GlobalId}.", globalId);

                var instanceObj = await _InstanceService.GetInstanceByNameAsync(instance);

                InstanceParameter instanceParameter = null;

                // This uses the same lookup and NotExistsException mapping as validation, so both
                // passes agree on whether the parameter exists.
                try
                {
                    instanceParameter = await _InstanceService.GetInstanceParameterByNameAsync(instanceObj.InstanceId, name);
                }
                catch (NotExistsException)
                {
                    instanceParameter = null;
                }

                if (instanceParameter != null)
                {
                    // Fail throws, Skip returns, and Overwrite writes the value and returns. An
                    // Ask that was not replaced by an answer lands in the final else and throws.
                    if (conflictResolution == ConflictResolution.Fail)
                    {
                        var error = $"An InstanceParameter with the name '{name}' already exists and the installer is configured to fail in such a case!";
                        _Logger.Error(error);
                        throw new Exception(error);
                    }
                    else if (conflictResolution == ConflictResolution.Skip)
                    {
                        _Logger.Information("The InstanceParameter installation is skipped, because an InstanceParameter with the name '{Name}' already exists and the installer is configured to skip in such a case!", name);
                        return;
                    }
                    else if (conflictResolution == ConflictResolution.Overwrite)
                    {
                        _Logger.Information("Updating already existing InstanceParameter {Name}", name);
                        // This is the same service call used for creation, so overwriting and
                        // creating differ only in their log entries.
                        await _InstanceService.SetInstanceParameterAsync(instanceObj.InstanceId, name, value, type, isEncrypted);
                        return;
                    }
                    else
                    {
                        var error = $"An InstanceParameter with the name '{name}' already exists and the conflict resolution '{conflictResolution}' couldn't be applied!";
                        _Logger.Error(error);
                        throw new Exception(error);
                    }
                }
                else
                {
                    _Logger.Debug("Creating InstanceParameter {Name}.", name);
                    await _InstanceService.SetInstanceParameterAsync(instanceObj.InstanceId, name, value, type, isEncrypted);
                }
            }
            catch (Exception ex)
            {
                // Errors already logged above are logged once more here and then rethrown with
                // their original stack trace.
                _Logger.Error(ex, "An exception occured when installing an InstanceParameter!");
                throw;
            }
        }

        /// <summary>
        /// Only GlobalId and Type are checked for content; Description, Instance, Name and Value
        /// are taken as given. IsEncrypted must be a boxed bool, and Type must match a
        /// ParameterType name exactly, including case.
        /// </summary>
        private async Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            var inputs = activityHandler.Activity.Inputs;

            globalId = (string)inputs["GlobalId"];

            if (string.IsNullOrWhiteSpace(globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            description = (string)inputs["Description"];

            instance = (string)inputs["Instance"];

            name = (string)inputs["Name"];

            value = inputs["Value"];

            var ty = (string)inputs["Type"];

            if (!Enum.TryParse(ty, out type))
            {
                throw new ArgumentException($"The type '{ty}' is not valid!", "inputs.type");
            }

            isEncrypted = (bool)inputs["IsEncrypted"];

            conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;

            // This check runs last, after every field is set, so a rejected New still leaves the
            // other fields filled.
            if (conflictResolution == ConflictResolution.New)
            {
                throw new ArgumentException($"The value 'New' isn't allowed for conflict resolution.", "inputs.conflictResolution");
            }
        }

        /// <summary>
        /// Completes at once without reading the context, so no context parameter replaces the
        /// extracted inputs.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            return Task.CompletedTask;
        }
    }
}
