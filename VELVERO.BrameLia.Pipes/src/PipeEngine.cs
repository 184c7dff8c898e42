/*
 * Takes pipes from YAML bytes to a finished run. BuildPipeFromYamlAsync parses the first YAML
 * document into a Pipe tree. RunPipeAsync validates that tree through each activity's handler and
 * enforces the AllWarningsAccepted parameter. It then creates a run with a container-resolved root
 * process, executes the activities in order on that process and persists the result. Before
 * validating and before starting, the engine sets the Stage and Job links of every job and
 * activity. Persisting writes the run and every process in its tree, then drops stored processes
 * of that run that are no longer in the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Pipes.Activities;
using VELVERO.BrameLia.Pipes.Filesystem;
using VELVERO.BrameLia.Pipes.Validation;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes
{
    public class PipeEngine : IPipeEngine
    {
        private readonly ILifetimeScope _LifetimeScope;
        private readonly ILogger _Logger;
        private readonly IActivityHandlerFactory _ActivityHandlerFactory;
        private readonly IPersistenceProvider _PersistenceProvider;

        public PipeEngine(ILifetimeScope lifetimeScope, ILogger logger, IActivityHandlerFactory activityHandlerFactory, IPersistenceProvider persistenceProvider)
        {
            _LifetimeScope = lifetimeScope;
            _Logger = logger;
            _ActivityHandlerFactory = activityHandlerFactory;
            _PersistenceProvider = persistenceProvider;
        }

        public async Task<Pipe> BuildPipeFromYamlAsync(byte[] yamlData)
        {
            var activityFactory = _LifetimeScope.Resolve<IActivityFactory>();
            // The encoding comes from a byte order mark when one is present; otherwise
            // StreamReader's default, UTF-8, applies.
            var input = new StreamReader(new MemoryStream(yamlData), detectEncodingFromByteOrderMarks: true);
            var yaml = new YamlStream();
            yaml.Load(input);
            // Only the first document is used, and its root must be a mapping or the cast throws.
            // Input with no documents fails at the index.
            return await Pipe.FromYamlAsync((YamlMappingNode)yaml.Documents[0].RootNode, activityFactory);
        }

        /// <summary>
        /// Validation runs before any run is created, so a rejected pipe leaves nothing persisted.
        /// Warnings pass only when an AllWarningsAccepted parameter exists and converts to true.
        /// </summary>
        public async Task<PipeRun> RunPipeAsync(Pipe pipe, List<ParameterValue> parameters = null, Dictionary<string, IFilesystem> filesystems = null)
        {
            var context = new PipeRunContext()
            {
                Filesystems = filesystems,
                Parameters = parameters ?? new List<ParameterValue>()
            };

            var validationResult = await ValidatePipeAsync(pipe, parameters, filesystems);

            if (validationResult.HasErrors)
            {
                throw new Exception("Cannot run this pipe, because of validation errors!");
            }

            PipeRun pipeRun;
            if (validationResult.HasWarnings)
            {
                var p = context.Parameters.FirstOrDefault(param => param.Name.Equals("AllWarningsAccepted", StringComparison.InvariantCultureIgnoreCase));
                if (p == null)
                {
                    throw new Exception("Pipe has warnings, but the AllWarningsAccepted parameter is not present.");
                }

                // Convert.ToBoolean accepts true or the string "True". A null value counts as
                // false, so that case throws the exception below, while a string such as "yes"
                // throws a FormatException.
                if (!Convert.ToBoolean(p.Value))
                {
                    throw new Exception("Pipe has warnings that were not accepted indicated by the AllWarningsAccepted parameter.");
                }
            }

            pipeRun = await InitPipeRunAsync(pipe, context);

            pipeRun = await StartPipeRunAsync(pipeRun, context);

            return pipeRun;
        }

        /// <summary>
        /// Returns a result tree that mirrors pipe, stage, job and activity in order, with one
        /// entry per element. It throws nothing for validation errors and leaves that decision to
        /// callers such as RunPipeAsync.
        /// </summary>
        public async Task<PipeValidationResult> ValidatePipeAsync(Pipe pipe, List<ParameterValue> parameters = null, Dictionary<string, IFilesystem> filesystems = null)
        {
            await BuildTreeAsync(pipe);

            var context = new PipeRunContext()
            {
                Filesystems = filesystems,
                Parameters = parameters ?? new List<ParameterValue>()
            };

            var validationResult = new PipeValidationResult();
            validationResult.Name = pipe.Name;
            validationResult.DisplayName = pipe.DisplayName;

            foreach (var stage in pipe.Stages)
            {
                var stageValidationResult = await validateStageAsync(stage, context);

                validationResult.StageValidationResults.Add(stageValidationResult);
            }

            return validationResult;
        }

        private async Task<StageValidationResult> validateStageAsync(Stage stage, IPipeRunContext context)
        {
            var validationResult = new StageValidationResult();
            validationResult.Name = stage.Name;
            validationResult.DisplayName = stage.DisplayName;

            foreach (var job in stage.Jobs)
            {
                var jobValidationResult = await validateJobAsync(job, context);

                validationResult.JobValidationResults.Add(jobValidationResult);
            }

            return validationResult;
        }

        private async Task<JobValidationResult> validateJobAsync(Job job, IPipeRunContext context)
        {
            var validationResult = new JobValidationResult();
            validationResult.Name = job.Name;
            validationResult.DisplayName = job.DisplayName;

            foreach (var activity in job.Activities)
            {
                var activityValidationResult = await validateActivityAsync(activity, context);

                validationResult.ActivityValidationResults.Add(activityValidationResult);
            }

            return validationResult;
        }

        private async Task<ActivityValidationResult> validateActivityAsync(Activity activity, IPipeRunContext context)
        {
            _Logger.Debug("Validating activity {ActivityDisplayName} ({ActivityName}).", activity.DisplayName, activity.Name);

            ActivityHandler activityHandler = await _ActivityHandlerFactory.GetHandlerAsync<Activity>(activity);

            var validationResult = await activityHandler.ValidateAsync(context);

            // Only errors are stamped with the activity's name, so each error in the flattened
            // result can be traced to its activity. Warnings come back as the handler produced
            // them.
            validationResult.Errors.ForEach(a =>
            {
                a.Activity = activity.Name;
            });

            return validationResult;
        }

        internal async Task<PipeRun> InitPipeRunAsync(Pipe pipe, IPipeRunContext context)
        {
            var pipeRun = new PipeRun(pipe);

            // The container supplies the logger, the handler factory and the publish endpoint. The
            // named parameters fill pipeRun and a null parent, which makes this the root process.
            pipeRun.RootProcess = _LifetimeScope.Resolve<PipeProcess>(
                new NamedParameter("pipeRun", pipeRun),
                new NamedParameter("parent", null));

            await PersistPipeRunAsync(pipeRun);

            return pipeRun;
        }
        internal async Task<PipeRun> StartPipeRunAsync(PipeRun pipeRun, IPipeRunContext context)
        {
            await BuildTreeAsync(pipeRun.Pipe);

            // The first activity follows stage, job, activity order and skips empty stages and
            // jobs. With no activities it is null, and the root process goes straight from Running
            // to Finalized.
            var firstActivity = await FindFirstActivityAsync(pipeRun);

            await pipeRun.RootProcess.RunAsync(firstActivity, context);

            // The run's state is copied from the root process only after execution returns, for
            // example Finalized after a normal run.
            await pipeRun.EvaluateAndSetStateAsync();

            await PersistPipeRunAsync(pipeRun);
            
            return pipeRun;
        }

        /// <summary>
        /// Writes the run, then every process reachable from the root, then drops this run's stored
        /// processes that are absent from that tree. For example, stored A, B and C against a tree
        /// holding A and C drops B. A run without a root process is written alone.
        /// </summary>
        internal async Task PersistPipeRunAsync(PipeRun pipeRun)
        {
            await _PersistenceProvider.PersistPipeRunAsync(pipeRun);

            if (pipeRun.RootProcess != null)
            {

                var pipeProcesses = await PersistPipeProcessAsync(pipeRun.RootProcess);
                List<PipeProcess> deprecatedProcesses = (await _PersistenceProvider.GetPipeProcessesOfPipeRunAsync(pipeRun)).Where(persisted =>
                    !pipeProcesses.Any(proc =>
                        proc.PipeProcessId.Equals(persisted.PipeProcessId))).ToList();

                foreach (var deprecatedProcess in deprecatedProcesses)
                {
                    await _PersistenceProvider.DropPipeProcessAsync(deprecatedProcess);
                }
            }
        }
        /// <summary>
        /// Walks depth-first, parent before children. The returned list holds this process followed
        /// by its descendants in visit order, and PersistPipeRunAsync uses it to decide which
        /// stored processes survive.
        /// </summary>
        internal async Task<List<PipeProcess>> PersistPipeProcessAsync(PipeProcess pipeProcess)
        {
            var persistedProcesses = new List<PipeProcess>();
            persistedProcesses.Add(pipeProcess);
            await _PersistenceProvider.PersistPipeProcessAsync(pipeProcess);
            foreach (var child in pipeProcess.Children)
            {
                var processes = await PersistPipeProcessAsync(child);
                persistedProcesses.AddRange(processes);
            }

            return persistedProcesses;
        }

        internal Task BuildTreeAsync(Pipe pipe)
        {
            foreach (var stage in pipe.Stages)
            {
                foreach (var job in stage.Jobs)
                {
                    job.Stage = stage;

                    foreach (var activity in job.Activities)
                    {
                        activity.Stage = stage;
                        activity.Job = job;
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns null when the pipe has no activities; the result is already complete, so no
        /// asynchronous work happens.
        /// </summary>
        internal Task<Activity> FindFirstActivityAsync(PipeRun pipeRun)
        {
            return Task.FromResult(pipeRun.Pipe.Stages.SelectMany(s => s.Jobs).SelectMany(j => j.Activities).FirstOrDefault());
        }
    }
}
