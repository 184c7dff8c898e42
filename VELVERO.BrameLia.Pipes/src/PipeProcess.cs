/*
 * Executes a pipe's activities as one process in a run tree. RunAsync marks the process Running,
 * then works through each activity in turn. For each one it resolves the handler, validates, runs
 * pre-execution, execution and post-execution, and publishes a completion message. It then moves
 * to the next activity in the pipe's flattened order and marks the process Finalized when none
 * remain. Every state change is published as a message. Parent and Children form the tree that the
 * engine persists and that EvaluateAndSetStateAsync walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes.Activities;
using VELVERO.BrameLia.Pipes.Messages;
using VELVERO.BrameLia.Pipes.Validation;
using MassTransit;
using Serilog;

namespace VELVERO.BrameLia.Pipes
{
    public class PipeProcess
    {
        private readonly ILogger _Logger;
        private readonly IActivityHandlerFactory _ActivityHandlerFactory;
        private readonly IPublishEndpoint _PublishEndpoint;

        /// <summary>
        /// Each instance gets a new id and starts as New with no children. The engine resolves it
        /// from its container, passing pipeRun and parent by name.
        /// </summary>
        public PipeProcess(ILogger logger, IActivityHandlerFactory activityHandlerFactory, IPublishEndpoint publishEndpoint, PipeRun pipeRun, PipeProcess parent)
        {
            _Logger = logger;
            _ActivityHandlerFactory = activityHandlerFactory;
            _PublishEndpoint = publishEndpoint;

            PipeProcessId = Guid.NewGuid();
            PipeRun = pipeRun;
            Parent = parent;
            State = PipeProcessState.New;
            Children = new List<PipeProcess>();
        }

        public Guid PipeProcessId { get; set; }
        public PipeRun PipeRun { get; set; }
        public PipeProcess Parent { get; set; }
        public List<PipeProcess> Children { get; set; }
        public PipeProcessState State { get; set; }
        public Activity StartActivity { get; set; }
        public Activity CurrentActivity { get; set; }

        internal async Task RunAsync(Activity activity, IPipeRunContext context)
        {
            await SetStateAsync(PipeProcessState.Running);
            // Computed once per run: true only when an AllWarningsAccepted parameter converts to
            // true. A value Convert.ToBoolean cannot parse throws after Running has already been
            // published.
            var allWarningsAccepted = context.Parameters.Any(p => p.Name.Equals("AllWarningsAccepted", StringComparison.InvariantCultureIgnoreCase) && Convert.ToBoolean(p.Value));

            StartActivity = activity;
            CurrentActivity = activity;
            while (CurrentActivity != null)
            {
                _Logger.Debug("Running activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                ActivityHandler handler = await _ActivityHandlerFactory.GetHandlerAsync<Activity>(CurrentActivity);
                _Logger.Verbose("Validating activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                // Each activity is validated again just before it runs. Errors always stop the
                // run, while warnings stop it only when not accepted. Any exception from this loop
                // propagates and leaves the state at Running.
                var validation = await handler.ValidateAsync(context);
                if (validation.HasErrors)
                {
                    throw new Exception($"There were validation-errors when validating the activity '{CurrentActivity.Name}'!");
                }

                if (validation.HasWarnings && !allWarningsAccepted)
                {
                    throw new Exception($"There were unaccepted validation-warnings when validating the activity '{CurrentActivity.Name}'!");
                }

                _Logger.Verbose("Running pre-execution of activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                await handler.PreExecuteAsync(context);

                _Logger.Verbose("Running execution of activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                await handler.ExecuteAsync(context);

                _Logger.Verbose("Running post-execution of activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                await handler.PostExecuteAsync(context);

                _Logger.Debug("Completed activity {ActivityDisplayName} ({ActivityName}).", CurrentActivity.DisplayName, CurrentActivity.Name);
                // The completion message carries only the activity name, and it is published only
                // after post-execution succeeds.
                await _PublishEndpoint.Publish<IActivityCompletedMessage>(new { ActivityName = CurrentActivity.Name });
                CurrentActivity = await FindNextActivityWithinScopeAsync();
            }

            await SetStateAsync(PipeProcessState.Finalized);
        }

        internal Task<Activity> FindNextActivityWithinScopeAsync()
        {
            var activities = PipeRun.Pipe.Stages.SelectMany(s => s.Jobs).SelectMany(j => j.Activities).ToList();
            var index = activities.IndexOf(CurrentActivity);

            // With three activities, a current index of 1 gives index 2. At index 2 the test 2 < 2
            // fails, so null ends the loop in RunAsync. The walk crosses job and stage boundaries.
            return Task.FromResult(index < activities.Count - 1 ? activities[index + 1] : null);
        }

        internal Task<PipeProcessState> EvaluateAndSetStateAsync()
        {
            if (Children.Count > 0)
            {
                Children.ForEach(async child =>
                {
                    await child.EvaluateAndSetStateAsync();
                });

                // Running takes precedence over Idled. When no child is in either state, this
                // process keeps its own state, and a process without children returns its state
                // unchanged.
                if (Children.Count(c => c.State == PipeProcessState.Running) >= 1)
                {
                    State = PipeProcessState.Running;
                }
                else if (Children.Count(c => c.State == PipeProcessState.Idled) >= 1)
                {
                    State = PipeProcessState.Idled;
                }
            }

            return Task.FromResult(State);
        }

        /// <summary>
        /// Publishes the old and new state even when they are equal. MassTransit maps the anonymous
        /// object onto the message interface.
        /// </summary>
        public async Task SetStateAsync(PipeProcessState newState)
        {
            var oldState = State;
            State = newState;

            await _PublishEndpoint.Publish<IPipeProcessStateChangedMessage>(new
            {
                PreviousState = oldState,
                CurrentState = State
            });
        }
    }
}
