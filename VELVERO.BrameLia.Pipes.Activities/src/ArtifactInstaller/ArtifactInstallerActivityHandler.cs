/*
 * Picks one of seven injected installers from the activity's ArtifactType input and passes
 * validation and execution of an artifact installer activity to it. Before either step, a user's
 * answer to a conflict question is copied into the activity's ConflictResolution input, which the
 * installers read when they extract their inputs. Validation runs the base activity checks first
 * and asks the installer only when those checks report nothing.
 */
using System;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
using VELVERO.BrameLia.Pipes.Validation;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
{
    public class ArtifactInstallerActivityHandler : ActivityHandler<ArtifactInstallerActivity>
    {
        private readonly Serilog.ILogger _Logger;
        private readonly TestInstaller _TestInstaller;
        private readonly DatasourceInstaller _DatasourceInstaller;
        private readonly SnippetInstaller _SnippetInstaller;
        private readonly ScriptMethodInstaller _ScriptMethodInstaller;
        private readonly ParameterListInstaller _ParameterListInstaller;
        private readonly SuiteInstaller _SuiteInstaller;
        private readonly InstanceParameterInstaller _InstanceParameterInstaller;

        public ArtifactInstallerActivityHandler(Serilog.ILogger logger, TestInstaller testInstaller, DatasourceInstaller datasourceInstaller, SnippetInstaller snippetInstaller, 
            ScriptMethodInstaller scriptMethodInstaller, ParameterListInstaller parameterListInstaller, SuiteInstaller suiteInstaller, InstanceParameterInstaller instanceParameterInstaller) : base() 
        {
            _Logger = logger;
            _TestInstaller = testInstaller;
            _DatasourceInstaller = datasourceInstaller;
            _SnippetInstaller = snippetInstaller;
            _ScriptMethodInstaller = scriptMethodInstaller;
            _ParameterListInstaller = parameterListInstaller;
            _SuiteInstaller = suiteInstaller;
            _InstanceParameterInstaller = instanceParameterInstaller;
        }

        /// <summary>
        /// The installer is chosen on each call from the current input, so a changed ArtifactType
        /// takes effect on the next validate or execute call. Any value without a case throws.
        /// </summary>
        private IArtifactInstaller GetArtifactInstaller()
        {
            var artifactType = (ArtifactType)Activity.Inputs["ArtifactType"];

            switch (artifactType)
            {
                case ArtifactType.ScriptMethod:
                    return _ScriptMethodInstaller;

                case ArtifactType.Snippet:
                    return _SnippetInstaller;

                case ArtifactType.Datasource:
                    return _DatasourceInstaller;

                case ArtifactType.Test:
                    return _TestInstaller;

                case ArtifactType.Suite:
                    return _SuiteInstaller;

                case ArtifactType.ParameterList:
                    return _ParameterListInstaller;

                case ArtifactType.InstanceParameter:
                    return _InstanceParameterInstaller;

                default:
                    throw new Exception($"The artifact-type '{artifactType}' is not implemented!");
            }
        }

        public override async Task<ActivityValidationResult> ValidateAsync(IPipeRunContext context)
        {
            var validationResult = await base.ValidateAsync(context);

            // Any base finding, even just a message, ends validation here, so the installer's
            // checks and its service lookups run only when the base result is empty.
            if (validationResult.HasErrors || validationResult.HasWarnings || validationResult.HasRequests || validationResult.HasMessages)
            {
                return validationResult;
            }

            // This must run before the installer validates, because the installer reads
            // ConflictResolution from the inputs during extraction; without it an Ask that was
            // already answered would be asked again.
            applyConflictResolutionAnswer(context);
            return await GetArtifactInstaller().ValidateAsync(this, context);
        }

        public override Task ExecuteAsync(IPipeRunContext context)
        {
            // Without this, an activity set to Ask would reach the installer unchanged, and both
            // installers here throw for Ask when the artifact already exists.
            applyConflictResolutionAnswer(context);
            return GetArtifactInstaller().ExecuteAsync(this, context);
        }

        /// <summary>
        /// Takes the answer to the conflict resolution that the installers ask for (parameter "{GlobalId}.Update") as the activity's conflict resolution.
        /// </summary>
        private void applyConflictResolutionAnswer(IPipeRunContext context)
        {
            // The key matches the parameter name of the installers' Ask requests. Parsing ignores
            // case, so "Overwrite" and "overwrite" both become ConflictResolution.Overwrite; a
            // value that names no member makes Enum.Parse throw.
            var answer = context.GetParameter(Activity.Inputs["GlobalId"] + ".Update");
            if (answer != null)
            {
                Activity.Inputs["ConflictResolution"] = (ConflictResolution)Enum.Parse(typeof(ConflictResolution), answer.Value.ToString(), true);
            }
        }
    }
}
