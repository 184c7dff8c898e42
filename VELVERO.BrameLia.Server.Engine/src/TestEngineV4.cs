/*
 * Tests datasource connectivity and takes probes, and hands suite and test execution to whichever
 * ITestEngine the container resolves. Each datasource operation opens a child Autofac lifetime
 * scope and resolves its services there. It then asks IQueryEngineFactory for a query engine
 * matching the datasource, and the scope is disposed when the call ends. Probe taking runs from
 * TakeProbeV3Async through takeProbeAsync into either the static result builder or
 * takeDynamicProbeAsync, and each level nests a new child scope under the one passed to it. Before
 * a connectivity test or a probe take, the global instance parameters are copied into
 * ExecutionOptions.Parameters by name.
 */
namespace VELVERO.BrameLia.Server.Engine
{
    using Serilog;
    using Autofac;

    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;    

    using VELVERO.BrameLia.Common.Messaging;    
    using VELVERO.BrameLia.Server.Domain;
    using VELVERO.BrameLia.Server.Engine.Datasources;
    using VELVERO.BrameLia.Server.Engine.Exceptions;
    using VELVERO.BrameLia.Server.Engine.Helpers;
    using VELVERO.BrameLia.Server.Engine.Messages;
    using VELVERO.BrameLia.Server.Engine.Notifications;
    using VELVERO.BrameLia.Server.Engine.Results;
    using VELVERO.BrameLia.Server.Engine.Services;
    using VELVERO.BrameLia.Server.Engine.Scripting;
    using VELVERO.BrameLia.Server.Engine.Workspaces;

    public class TestEngineV4 : ITestEngine
    {
        /// <summary>
        /// Root scope for this engine: per-call child scopes are opened from it, and
        /// WorkspaceFactory and the delegated ITestEngine are resolved directly from it.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        private readonly ILogger logger;
        private readonly ITestService testService;
        /// <summary>
        /// Used by TakeProbeV3Async to read the global instance parameters; TestConnectivityAsync
        /// resolves its own instance from a child scope instead.
        /// </summary>
        private readonly IInstanceService instanceParameterService;
        private readonly IMessenger messenger;
        private readonly INotificationsEngine notificationEngine;        

        public TestEngineV4(
            ILifetimeScope lifetimeScope,
            ILogger logger,
            ITestService testService,
            IInstanceService instanceParameterService,            
            IMessenger messenger,
            INotificationsEngine notificationEngine)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
            this.testService = testService;
            this.instanceParameterService = instanceParameterService;
            this.messenger = messenger;
            this.notificationEngine = notificationEngine;            
        }

        public async Task<TestConnectivityResult> TestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The child scope owns everything resolved below, so those services are disposed
            // together when the result is returned.
            using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
            {
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                var datasource = await datasourceService.GetDatasourceByIdAsync(datasourceId, true);

                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                // No query is passed here, so the engine is chosen from the datasource alone,
                // unlike takeDynamicProbeAsync, which also passes the probe's query.
                var queryEngine = queryEngineFactory.Get(datasource, null);
                
                // The defaults here are the values for the unsupported case: canConnect false, no
                // exception, and no options.
                var canConnect = false;
                Exception exception = null;
                var message = "";
                var code = "";
                ExecutionOptions options = null;
                var canTestConnectivity = queryEngine.CanTestConnectivity;

                if (canTestConnectivity == true)
                {
                    try
                    {
                        options = new ExecutionOptions();
                        var instanceParameterService = innerLifetimeScope.Resolve<IInstanceService>();
                        // Dictionary.Add throws on a repeated parameter name, so two global
                        // parameters with the same Name end up in the catch below with code
                        // EXCEPTION.
                        options.Parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceParameterService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var value = instanceParameterService.GetInstanceParameterValue(instanceParameter);
                            options.Parameters.Add(instanceParameter.Name, value);
                        }
                    }
                    catch (Exception ex)
                    {
                        message = $"Couldn't collect parameters needed for testing connectivity because an unhandled exception occured!";
                        code = "EXCEPTION";
                        // The original error is kept as InnerException of a new Exception, and
                        // nothing is rethrown, so the caller always gets a result object rather
                        // than an exception.
                        exception = new Exception(message, ex);
                    }

                    // This if governs the whole try/catch that follows, so when parameter
                    // collection failed, no connection attempt is made and the EXCEPTION code and
                    // message stay as set.
                    if (exception == null)
                    try
                    {
                        // A false return yields code FAILED, while a thrown exception yields code
                        // EXCEPTION; the two failure modes are reported separately.
                        canConnect = await queryEngine.TestConnectivityAsync(datasource, options);

                        if (canConnect == true)
                        {
                            code = "OK";
                            message = "The connection to the datasource could successfully be established.";
                        }
                        else
                        {
                            code = "FAILED";
                            message = "The connection to the datasource couldn't be established.";
                        }
                    }
                    catch (Exception ex)
                    {
                        message = $"Couldn't successfully test connectivity because an unhandled exception occured!";
                        code = "EXCEPTION";
                        exception = new Exception(message, ex);
                    }
                }
                else
                {
                    message = "This datasource doesn't support connectivity checks!";
                    code = "NOT_SUPPORTED";
                }

                // CanConnect is tri-state: null when the datasource can't be tested, otherwise the
                // attempt's outcome. If parameter collection threw, canConnect was never set, so
                // the result is false with code EXCEPTION.
                bool? canConnected = null;

                if (canTestConnectivity == true)
                {
                    canConnected = canConnect;
                }

                return new TestConnectivityResult
                {
                    CanTestConnectivity = canTestConnectivity,
                    CanConnect = canConnected,
                    Exception = exception,
                    Message = message,
                    Code = code
                };
            }
        }

        /// <summary>
        /// This engine takes probes; suites run on the registered <see cref="ITestEngine"/> (<see cref="TestEngineV3"/>).
        /// </summary>
        public Task ExecuteSuiteAsync(int suiteId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken = default)
        {
            // The engine is resolved from the root scope at each call, not stored, so it follows
            // whatever ITestEngine registration that scope holds.
            return lifetimeScope.Resolve<ITestEngine>().ExecuteSuiteAsync(suiteId, runType, commandId, cancellationToken);
        }

        /// <summary>
        /// This engine takes probes; tests run on the registered <see cref="ITestEngine"/> (<see cref="TestEngineV3"/>).
        /// </summary>
        public Task ExecuteTestAsync(int testId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken = default)
        {
            return lifetimeScope.Resolve<ITestEngine>().ExecuteTestAsync(testId, runType, commandId, cancellationToken);
        }

        /// <summary>
        /// Reports only the query engine's flag; no connection or parameter lookup happens here,
        /// unlike TestConnectivityAsync.
        /// </summary>
        public async Task<bool> CanTestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
            {
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                var datasource = await datasourceService.GetDatasourceByIdAsync(datasourceId, true);

                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                var queryEngine = queryEngineFactory.Get(datasource, null);

                return queryEngine.CanTestConnectivity;
            }
        }

        /// <summary>
        /// Takes a dynamic probe once, outside any run, and returns at most takeRows rows; the
        /// default is 10.
        /// </summary>
        public async Task<TakeProbeResult> TakeProbeV3Async(int probeId, int takeRows = 10, CancellationToken cancellationToken = default(CancellationToken))
        {
            var workspaceFactory = this.lifetimeScope.Resolve<WorkspaceFactory>();
            // A transient workspace is passed down together with TakeProbeMode.Transient, so this
            // probe take is not stored permanently.
            var workspace = workspaceFactory.GetWorkspace(WorkspaceMode.Transient);
             
            var probe = await this.testService.GetProbeByIdAsync(probeId);

            // Verify if null.
            if (probe == null)
            {
                throw new NotExistsException($"A probe with the ID {probeId} doesn't exist!");
            }

            // Verify the probe type.
            if (probe.Type != "DYNAMIC")
            {
                throw new Exception($"Can only take dynamic probes! The current probe is not dynamic!");
            }
                        
            var dynamicProbe = await testService.GetDynamicProbeByIdAsync(probe.ProbeId);
            
            try
            {
                var options = new ExecutionOptions();
                options.Parameters = new Dictionary<string, object>();
                // The parameters come from the injected field service, not from a child scope, so
                // the field's lifetime governs this lookup.
                var instanceParameters = await instanceParameterService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                foreach (var instanceParameter in instanceParameters)
                {
                    var value = instanceParameterService.GetInstanceParameterValue(instanceParameter);
                    options.Parameters.Add(instanceParameter.Name, value);
                }

                // run is null, so takeProbeAsync sends no ProbeTaken message for probes taken
                // through this path.
                return await this.takeProbeAsync(probe, null, options, workspace, this.lifetimeScope, maxRows: takeRows, mode: TakeProbeMode.Transient, cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException)
            {
                logger.Information("Taking the probe {ProbeId} was canceled.", probe.ProbeId);
                // The bare throw keeps the original stack trace; every catch in this method logs
                // and rethrows, so the caller still sees the original exception.
                throw;
            }
            catch (TakeProbeException ex)
            {
                logger.Error(ex, "An error occured while taking the probe {ProbeId}!", probe.ProbeId);
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error occured while taking the probe {ProbeId}!", probe.ProbeId);
                throw;
            }
        }

        /// <summary>
        /// Dispatches on probe type and, when a run is supplied, announces the take through the
        /// messenger. A type that is neither STATIC nor DYNAMIC leaves result null, and null is
        /// returned without error.
        /// </summary>
        private async Task<TakeProbeResult> takeProbeAsync(
            Probe probe, Run run, ExecutionOptions options, IWorkspace workspace, ILifetimeScope currentLifetimeScope, 
            int? maxRows = null, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                // These locals shadow the injected testService field, so the lookups below use
                // services from this child scope.
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    TakeProbeResult result = null;
                    Datasource datasource = null;
                    
                    // ToUpper makes the match case-insensitive. A null Type throws
                    // NullReferenceException here before any branch runs.
                    if (probe.Type.ToUpper() == "STATIC")
                    {
                        var staticProbe = await testService.GetStaticProbeByIdAsync(probe.ProbeId);                        
                        result = await this.buildStaticProbeResultAsync(staticProbe);
                    }
                    else if (probe.Type.ToUpper() == "DYNAMIC")
                    {
                        var dynamicProbe = await testService.GetDynamicProbeByIdAsync(probe.ProbeId);
                        // The datasource is looked up from the dynamic probe's own DatasourceId,
                        // so each dynamic probe carries its own source.
                        datasource = await datasourceService.GetDatasourceByIdAsync(dynamicProbe.Item2.DatasourceId, true);
                        result = await this.takeDynamicProbeAsync(datasource, dynamicProbe, options, workspace, innerLifetimeScope, maxRows, mode, permanentStorageUri, cancellationToken);
                    }

                    // Publish, if there is a run.
                    if (run != null)
                    {
                        // For static probes datasource stays null, so DatasourceId and
                        // DatasourceType are sent as null. RunType is a direct cast of
                        // run.RunTypeId, so any integer converts without a check.
                        var probeTakenMessage = new ProbeTaken
                        {
                            ProbeId = probe.ProbeId,
                            ProbeType = probe.Type.ToUpper(),
                            DatasourceId = datasource?.DatasourceId,
                            DatasourceType = datasource?.Type,
                            RunId = run.RunId,
                            RunType = (RunTypeEnum)run.RunTypeId
                        };

                        // The message is sent only after result was produced; if the take throws,
                        // no ProbeTaken is sent.
                        this.messenger.Send(probeTakenMessage);
                    }
                    
                    return result;
                }
                catch (TakeProbeException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }       

        /// <summary>
        /// Returns an already completed task through Task.FromResult; no datasource or query engine
        /// is involved for static probes.
        /// </summary>
        private Task<TakeProbePermanentResult> buildStaticProbeResultAsync(Tuple<Probe, StaticProbe> staticProbe)
        {
            // Checks proceed in a fixed order of boolean, numeric, string and date-time, so the
            // first populated kind wins; a whitespace-only string counts as empty.
            if (staticProbe.Item2.ValueBoolean.HasValue == true)
            {
                _ = staticProbe.Item2.ValueBoolean.Value;
            }
            else if (staticProbe.Item2.ValueNumeric.HasValue == true)
            {
                _ = staticProbe.Item2.ValueNumeric.Value;
            }
            else if (string.IsNullOrWhiteSpace(staticProbe.Item2.ValueString) == false)
            {
                _ = staticProbe.Item2.ValueString;
            }
            else if (staticProbe.Item2.ValueDateTime.HasValue == true)
            {
                _ = staticProbe.Item2.ValueDateTime.Value;
            }

            // All five durations are zero, since nothing is read, cached or converted for a static
            // probe.
            return Task.FromResult(new TakeProbePermanentResult
            {
                TotalDuration = 0.0d,
                ReadDuration = 0.0d,
                CacheDuration = 0.0d,
                ConvertDuration = 0.0d,
                OtherDuration = 0.0d
            });
        }

        /// <summary>
        /// Runs the probe's query against the datasource through a query engine chosen for that
        /// pair, passing the row limit, mode, storage URI and cancellation token on unchanged.
        /// </summary>
        private async Task<TakeProbeResult> takeDynamicProbeAsync(
            Datasource datasource, Tuple<Probe, DynamicProbe> dynamicProbe, ExecutionOptions options, 
            IWorkspace workspace, ILifetimeScope currentLifetimeScope, int? maxRows = null, 
            TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Another scope nested inside takeProbeAsync's scope; it stays open until the awaited
            // TakeProbeAsync finishes, so services the engine resolved remain usable for the whole
            // take.
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope()) {
                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                // Unlike the connectivity check, the query is passed as well, so the factory can
                // choose an engine based on both datasource and query.
                var queryEngine = queryEngineFactory.Get(datasource, dynamicProbe.Item2.Query);

                // Item1 is the general probe record and Item2 the dynamic details; both are passed
                // so the engine has the query and the probe identity.
                return await queryEngine.TakeProbeAsync(datasource, dynamicProbe.Item1, dynamicProbe.Item2, 
                    options, workspace, mode: mode, permanentStorageUri: permanentStorageUri, maxRows: maxRows, cancellationToken: cancellationToken);
            }
        }
    }
}
