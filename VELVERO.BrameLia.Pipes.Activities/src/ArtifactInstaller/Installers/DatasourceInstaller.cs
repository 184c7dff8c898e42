/*
 * Validates and installs a datasource artifact described by the activity inputs, checking by name
 * whether one already exists and reacting according to the conflict resolution. ValidateAsync and
 * ExecuteAsync both run ExtractInputsAsync first, which reads and checks the inputs into the
 * instance fields, and then ApplyParametersAsync, which lets context parameters replace the name
 * and connection string. The rest of each method reads only those fields. Validation reports a
 * conflict as an error, a warning or an input request, and the answers land in "{GlobalId}.Update"
 * or "{GlobalId}.Name" for the next pass. Execution then fails, skips, updates or creates through
 * IDatasourceService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Services;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    public class DatasourceInstaller : IArtifactInstaller
    {
        /// <summary>
        /// These fields are filled again on each validate or execute call by ExtractInputsAsync,
        /// and possibly replaced by ApplyParametersAsync; they carry the inputs from that step to
        /// the rest of the same call.
        /// </summary>
        private string globalId;
        private string name;
        private string description;

        private DatasourceType type;
        /// <summary>
        /// Property values keyed by name; the dictionary is handed to the service as it is, without
        /// the bool being read here.
        /// </summary>
        private Dictionary<string, Tuple<object, bool>> properties;
        private string connectionString;
        private int dialectId;
        /// <summary>
        /// This is Overwrite when the input is absent; the handler may replace it with the user's
        /// answer before either call.
        /// </summary>
        private ConflictResolution conflictResolution;

        private readonly Serilog.ILogger _Logger;

        private readonly IDatasourceService _DatasourceService;

        public DatasourceInstaller(Serilog.ILogger logger, IDatasourceService datasourceService)
            : base()
        {
            _Logger = logger;
            _DatasourceService = datasourceService;
        }

        /// <summary>
        /// A datasource name that is not yet taken gives a result with no entries; only a name
        /// conflict adds something.
        /// </summary>
        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                await ExtractInputsAsync(activityHandler, context);
            }
            catch (Exception ex)
            {
                // Extraction failures become a single INPUT_ERROR that carries the exception
                // instead of throwing, and the conflict checks are not run. GlobalId holds
                // whatever was assigned to the field before the failure.
                return new ArtifactInstallerValidationResult
                {
                    Errors = new List<ActivityValidationError>
                    {
                        new ArtifactInstallerValidationError
                        {
                             ArtifactType = ArtifactType.Datasource,
                             GlobalId = globalId,
                             Code = "INPUT_ERROR",
                             Message = "Error when exracting activity inputs.",
                             Exception = ex
                        }
                    }
                };
            }

            // This runs after extraction so that a name entered for the New case is the one the
            // existence check below looks up. Answering with a free name clears the conflict on
            // the next validation.
            await ApplyParametersAsync(activityHandler, context);

            _Logger.Information("Validating Datasource {GlobalId}.", globalId);

            var result = new ArtifactInstallerValidationResult();
            // These must be set before any Add call, because AddError, AddWarning and
            // AddInputRequest copy Name, ArtifactType and ArtifactGlobalId into each entry when it
            // is created.
            result.Name = activityHandler.Activity.Name;

            result.ArtifactType = ArtifactType.Datasource;
            result.ArtifactGlobalId = globalId;
            result.ArtifactName = name;
            result.ArtifactDescription = description;

            // A conflict is detected by name alone, not by global id, so a datasource with the
            // same name but another global id still counts as a conflict.
            var datasourceWithSameName = await _DatasourceService.GetDatasourceByNameAsync(name, false);

            if (datasourceWithSameName != null)
            {
                // Fail adds an error, Overwrite and Skip add a warning, and New and Ask add an
                // input request. A value outside these five cases adds nothing.
                switch (conflictResolution)
                {
                    case ConflictResolution.Fail:
                        {
                            result.AddError("FAIL", "A datasource with the same name already exists. The installer will fail if you proceed with the installation.");
                            break;
                        }
                    case ConflictResolution.Overwrite:
                        {
                            result.AddWarning("OVERWRITE", "A datasource with the same name already exists. The installer will overwrite it if you proceed with the installation.");
                            break;
                        }
                    case ConflictResolution.New:
                        {
                            if (datasourceWithSameName != null)
                            {
                                // This proposes the first free suffixed name as the default.
                                // number.ToString("#000") pads to three digits, so if "Sales" and
                                // "Sales_001" exist but "Sales_002" does not, the loop stops at 2
                                // and the default is "Sales_002". If every suffix up to 998 is
                                // taken, the default stays "Sales_998".
                                var defaultName = datasourceWithSameName.Name;

                                for (int number = 1; number < 999; number++)
                                {
                                    defaultName = $"{datasourceWithSameName.Name}_{number.ToString("#000")}";

                                    var tmpDs = await _DatasourceService.GetDatasourceByNameAsync(defaultName, false);

                                    if (tmpDs == null)
                                        break;
                                }

                                // The answer is stored under "{globalId}.Name", the key
                                // ApplyParametersAsync reads. InvalidValue carries the taken name,
                                // and the request asks for 3 to 100 characters.
                                result.AddInputRequest(InputType.Text, "A datasource with the same name alreaedy exists. The installer will create a new one with a new name. Please enter a name for the new Datasource.", $"{globalId}.Name", "Name", "Enter a name for the new Datasource.", code: "NAME", reason: "ALREADYEXISTS", minLength: 3, maxLength: 100, invalidValue: datasourceWithSameName.Name, defaultValue: defaultName);
                            }
                            break;
                        }
                    case ConflictResolution.Skip:
                        {
                            result.AddWarning("SKIP", "A datasource with the same name already exists, but the installer will not change it during installation.");
                            break;
                        }
                    case ConflictResolution.Ask:
                        {
                            // The answer goes to "{globalId}.Update". The option Ids match
                            // ConflictResolution member names, so the handler can parse the choice
                            // back into the ConflictResolution input.
                            result.AddInputRequest(
                                InputType.Selection,
                                "A Datasource with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.",
                                $"{globalId}.Update",
                                "Conflict Resolution",
                                "A Datasource with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.",
                                "INPUT_REQUEST",
                                options: new List<InputOption> { new InputOption { Id = "Overwrite", Label = "Overwrite existing Datasource", Order = 1 }, new InputOption { Id = "New", Label = "Create a new Datasource", Order = 2 }, new InputOption { Id = "Skip", Label = "Skip installation of Datasource", Order = 3 } }
                                );
                            break;
                        }
                }
            }

            return result;
        }

        /// <summary>
        /// Inputs are extracted again instead of reusing the fields set during validation, so any
        /// answers written into the inputs or the context since then are picked up.
        /// </summary>
        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            try
            {
                await ExtractInputsAsync(activityHandler, context);

                await ApplyParametersAsync(activityHandler, context);

                _Logger.Information("Installing Datasource {GlobalId}.", globalId);

                // This is the same lookup as in validation; after a new name has been applied
                // through "{globalId}.Name", it finds nothing and the datasource is created.
                var datasource = await _DatasourceService.GetDatasourceByNameAsync(name, false);

                if (datasource != null)
                {
                    // Only Fail, Skip and Overwrite are handled for an existing name. New or Ask
                    // still facing a taken name reaches the final else and throws, so New succeeds
                    // only after a free name has been supplied.
                    if (conflictResolution == ConflictResolution.Fail)
                    {
                        var error = $"A Datasource with the name '{name}' already exists and the installer is configured to fail in such a case!";
                        _Logger.Error(error);
                        throw new Exception(error);
                    }
                    else if (conflictResolution == ConflictResolution.Skip)
                    {
                        _Logger.Information("The Datasource installation is skipped, because a Datasource with the name '{Name}' already exists and the installer is configured to skip in such a case!", name);
                        return;
                    }
                    else if (conflictResolution == ConflictResolution.Overwrite)
                    {
                        _Logger.Information("Updating already existing Datasource {DataSourceId}", datasource.DatasourceId);
                        // The existing datasource is updated in place by its DatasourceId, and the
                        // incoming globalId is passed along to it.
                        await _DatasourceService.UpdateDatasourceAsync(datasource.DatasourceId, name, description, type, dialectId, connectionString, properties, globalId);
                    }
                    else
                    {
                        var error = $"A Datasource with the name '{name}' already exists and the conflict resolution '{conflictResolution}' couldn't be applied!";
                        _Logger.Error(error);
                        throw new Exception(error);
                    }
                }
                else
                {
                    _Logger.Debug("Creating Data Source {name}.", name);
                    await _DatasourceService.CreateDatasourceAsync(globalId, name, description, type, dialectId, connectionString, properties);
                }

                _Logger.Information("Datasource {GlobalId} successfully installed.", globalId);
            }
            catch (Exception ex)
            {
                // Every failure is logged here, including errors already logged above, and the
                // bare throw rethrows it with its original stack trace.
                _Logger.Error(ex, "An exception occured when installing a Datasource!");
                throw;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It throws ArgumentException for a blank
        /// GlobalId, Name or Type, for an unknown Type, or for a blank connection string when there
        /// are no properties. The casts throw if an input holds a value of another type.
        /// </summary>
        private Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            var inputs = activityHandler.Activity.Inputs;

            globalId = (string)inputs["GlobalId"];

            if (string.IsNullOrWhiteSpace(globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            name = (string)inputs["Name"];

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.name");
            }

            description = (string)inputs["Description"];

            var ty = (string)inputs["Type"];

            if (string.IsNullOrWhiteSpace(ty))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.type");
            }

            // Enum.TryParse is called without the ignore-case flag, so the text must match a
            // DatasourceType name exactly, including case.
            if (!Enum.TryParse(ty, out type))
            {
                throw new ArgumentException("Not a valid datasource type.", "inputs.type");
            }

            properties = (Dictionary<string, Tuple<object, bool>>)inputs["Properties"];

            connectionString = (string)inputs["ConnectionString"];

            // Either source of connection data is enough: a non-empty properties dictionary lets
            // connectionString be blank, while a null or empty one requires it.
            if (properties == null || properties.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    throw new ArgumentException("Cannot be null or empty string if there are no properties set.", "inputs.connectionString");
                }
            }

            // Unboxing needs a boxed int, so a null value or a boxed value of another numeric type
            // fails the cast.
            dialectId = (int)inputs["DialectId"];

            conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;

            return Task.FromResult(0);
        }

        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Keys are prefixed with globalId so that answers for different artifacts in the same
            // run stay apart. A field is replaced only when its parameter exists in the context.
            var nameParamKey = $"{globalId}.Name";
            var connectionStringParamKey = $"{globalId}.ConnectionString";

            if (context.HasParameter(nameParamKey))
            {
                name = (string)context.GetParameter(nameParamKey).Value;
            }

            if (context.HasParameter(connectionStringParamKey))
            {
                connectionString = (string)context.GetParameter(connectionStringParamKey).Value;
            }

            return Task.CompletedTask;
        }
    }
}
