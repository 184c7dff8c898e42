/*
 * Runs stored tests and suites by compiling their C# control scripts with Roslyn scripting and
 * handing each script a globals object whose delegates call back into this engine. A script's
 * ExecuteAsync creates a TestResult, takes the test's active probes from stored values or
 * datasource queries, stores one probe value per probe, evaluates the result through a method
 * implementation resolved by name, and saves it. A Run is created before a script starts and
 * stamped finished afterwards, and progress goes out as messenger messages and awaited
 * notifications. Status rows cached at construction are shared by result creation and evaluation,
 * and every query first passes through {{name:default as TYPE(format)}} placeholder substitution.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Autofac;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;
using System.Text;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Methods;
using VELVERO.BrameLia.Server.Engine.Scripting;
using System.Text.RegularExpressions;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Messages;
using VELVERO.BrameLia.Server.Engine.Notifications;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using VELVERO.BrameLia.Server.Engine.Snippets;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using System.Data;
using System.Globalization;
using VELVERO.BrameLia.Common.Constants;
using InternalParameters = VELVERO.BrameLia.Common.Constants.InternalParameters;
using VELVERO.BrameLia.Server.Engine.Licensing;

namespace VELVERO.BrameLia.Server.Engine
{
    /// <summary>
    /// Implements ITestEngine on top of injected services. Per-operation services such as
    /// DomainContext are resolved from child Autofac lifetime scopes and disposed when that
    /// operation's using block ends, so entities returned from these methods are detached from any
    /// context. The cached status list is the one field assigned after the constructor starts, and
    /// it is only read afterwards, which lets parallel test executions share it without locking.
    /// </summary>
    public class TestEngineV3 : ITestEngine
    {
        /// <summary>
        /// Used solely to resolve the keyed IMethodImplementation in evaluateTestResultAsync; all
        /// other resolution goes through lifetimeScope or scopes begun from it.
        /// </summary>
        private readonly IComponentContext componentContext;
        /// <summary>
        /// Root from which the operations begin their child scopes. executeTestOfSuiteAsync and
        /// evaluateAndSaveTestResultAsync begin theirs from this root rather than from the scope
        /// they are handed, and TakeProbeV3Async resolves its services from it directly.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        private readonly ILogger logger;
        /// <summary>
        /// Receives in-process messages such as TestExecutionStarted, ProbeTaken and
        /// SuiteExecutionFinished; Send is called synchronously and not awaited.
        /// </summary>
        private readonly IMessenger messenger;
        /// <summary>
        /// Notifications are awaited, so a slow publisher holds up the execution flow at each
        /// publish point.
        /// </summary>
        private readonly INotificationsEngine notificationEngine;
        /// <summary>
        /// Rewrites a control script by attaching the script methods it uses and adds the
        /// namespaces they need to the usings list passed by reference.
        /// </summary>
        private readonly IScriptingManager scriptingManager;
        /// <summary>
        /// Runs issue handling once a test result has been evaluated and saved.
        /// </summary>
        private readonly IIssueService issueService;
        /// <summary>
        /// Consulted for the overall licence and for the CSharpConsole feature before tests
        /// execute.
        /// </summary>
        private readonly ILicensingContext licensingContext;
        /// <summary>
        /// TestResultStatus lookup rows loaded once without change tracking. createTestResultAsync
        /// and evaluateTestResultAsync pick a row with FirstOrDefault and read its id immediately,
        /// so each TestResultStatusEnum value they use must have a matching row, otherwise they
        /// throw NullReferenceException.
        /// </summary>
        private List<TestResultStatus> testResultStatus;

        /// <summary>
        /// Stores the services and blocks until the status rows are loaded, so constructing the
        /// engine costs a database round trip and a failing read makes construction fail.
        /// </summary>
        public TestEngineV3(
            IComponentContext componentContext,
            ILifetimeScope lifetimeScope,
            ILogger logger,
            IMessenger messenger,
            INotificationsEngine notificationEngine,
            IScriptingManager scriptingManager,
            IIssueService issueService,
            ILicensingContext licensingContext)
        {
            this.componentContext = componentContext;
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
            this.messenger = messenger;
            this.notificationEngine = notificationEngine;
            this.scriptingManager = scriptingManager;
            this.issueService = issueService;
            this.licensingContext = licensingContext;
            // Wait() blocks the resolving thread; a failure inside initializeAsync arrives wrapped
            // in an AggregateException rather than as the original exception.
            initializeAsync().Wait();
        }

        private async Task initializeAsync()
        {
            // A throwaway scope keeps the DomainContext alive only for this read; AsNoTracking
            // lets the rows outlive that context as plain objects.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var testResultStatus = await domainContext.TestResultStatus.AsNoTracking().ToListAsync();
                this.testResultStatus = testResultStatus;
            }
        }

        /// <summary>
        /// Resolves the datasource and its query engine and, when the engine supports checks,
        /// collects the global instance parameters and asks the engine to connect. The outcome is a
        /// TestConnectivityResult with Code OK, FAILED, EXCEPTION or NOT_SUPPORTED; connection and
        /// parameter failures are reported inside the result rather than thrown. Errors while
        /// loading the datasource or getting the engine happen outside any try and propagate to the
        /// caller.
        /// </summary>
        public async Task<TestConnectivityResult> TestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                var datasource = await datasourceService.GetDatasourceByIdAsync(datasourceId, true);
                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                var queryEngine = queryEngineFactory.Get(datasource, null);
                bool canConnect = false;
                Exception exception = null;
                string message = string.Empty;
                string code = string.Empty;
                ExecutionOptions options = null;
                if (queryEngine.CanTestConnectivity)
                {
                    try
                    {
                        // The options carry every global-scope instance parameter, keyed by its
                        // name, into the engine's TestConnectivityAsync.
                        options = new ExecutionOptions();
                        var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                        options.Parameters = new Dictionary<string, object>();
                        var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach (var instanceParameter in instanceParameters)
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                            // Dictionary.Add throws on a repeated name; that failure lands in the
                            // catch below, and the check is reported with Code EXCEPTION without
                            // any connection attempt.
                            options.Parameters.Add(instanceParameter.Name, parameterValue);
                        }
                    }
                    catch (Exception parameterException)
                    {
                        // Recording the exception here is what makes the guard below skip the
                        // connection attempt.
                        message = "Couldn't collect parameters needed for testing connectivity because an unhandled exception occured!";
                        code = "EXCEPTION";
                        exception = new Exception(message, parameterException);
                    }

                    // Runs only when parameter collection succeeded; otherwise the EXCEPTION
                    // outcome from the catch above is returned unchanged.
                    if (exception == null)
                    try
                    {
                        // A false return is a regular FAILED outcome with no exception; only a
                        // thrown error becomes EXCEPTION, with the original kept as
                        // InnerException.
                        canConnect = await queryEngine.TestConnectivityAsync(datasource,options);
                        if (canConnect)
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
                    catch (Exception exp)
                    {
                        message = "Couldn't successfully test connectivity because an unhandled exception occured!";
                        code = "EXCEPTION";
                        exception = new Exception(message, exp);
                    }
                    
                }
                else
                {
                    // No connection is attempted, and CanConnect ends up null rather than false.
                    message = "This datasource doesn't support connectivity checks!";
                    code = "NOT_SUPPORTED";
                }
                // Null separates "cannot be checked" from "checked and failed". Example: an engine
                // without the capability yields CanTestConnectivity false, CanConnect null, Code
                // NOT_SUPPORTED; an engine that returns false yields true, false and FAILED.
                bool? canConnectResult = null;
                if (queryEngine.CanTestConnectivity)
                {
                    canConnectResult = canConnect;
                }
                return new TestConnectivityResult()
                {
                    CanTestConnectivity = queryEngine.CanTestConnectivity,
                    CanConnect = canConnectResult,
                    Exception = exception,
                    Message = message,
                    Code = code
                };
            }
        }

        /// <summary>
        /// Answers the capability question without connecting, through the same datasource and
        /// engine lookup as TestConnectivityAsync.
        /// </summary>
        public async Task<bool> CanTestConnectivityAsync(int datasourceId, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                var datasource = await datasourceService.GetDatasourceByIdAsync(datasourceId, true);
                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                var queryEngine = queryEngineFactory.Get(datasource, null);
                return queryEngine.CanTestConnectivity;
            }
        }

        /// <summary>
        /// Take the result of a specific probe.
        /// </summary>
        /// <param name="probeId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TakeProbeResult> TakeProbeV3Async(int probeId, int takeRows = 10, CancellationToken cancellationToken = default(CancellationToken))
        {
            // No child scope is begun here, so these services come straight from the engine's root
            // scope; takeProbeAsyncV3 begins its own child scopes beneath it.
            var testService = lifetimeScope.Resolve<ITestService>();
            var instanceService = lifetimeScope.Resolve<IInstanceService>();
            var workspaceFactory = lifetimeScope.Resolve<WorkspaceFactory>();
            // The preview gets a transient workspace and writes nothing to a run or test result.
            var workspace = workspaceFactory.GetWorkspace(WorkspaceMode.Transient);
            var probe = await testService.GetProbeByIdAsync(probeId);
            // An unknown id becomes NotExistsException before any datasource work starts.
            if (probe == null)
            {
                throw new NotExistsException($"A probe with the ID {probeId} doesn't exist!");
            }
            // Exact, case-sensitive comparison; static probes are rejected here even though
            // takeProbeAsyncV3 can build them.
            if (probe.Type != "DYNAMIC")
            {
                throw new Exception($"Can only take dynamic probes! The current probe is not dynamic!");
            }
            await testService.GetDynamicProbeByIdAsync(probe.ProbeId, false);
            try
            {
                //Run taken not connected to run
                ExecutionOptions options = new ExecutionOptions();
                // The preview sees only global-scope instance parameters; no control script runs,
                // so nothing a script would set is present.
                options.Parameters = new Dictionary<string, object>();
                var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                foreach (var instanceParameter in instanceParameters)
                {
                    var parameterValue = instanceService.GetInstanceParameterValue(instanceParameter);
                    options.Parameters.Add(instanceParameter.Name, parameterValue);
                }
                // A null run suppresses the ProbeTaken message, takeRows becomes the row cap, and
                // the probe is taken in Transient mode with no storage URI.
                return await takeProbeAsyncV3(probe, null, options, workspace, lifetimeScope, takeRows, TakeProbeMode.Transient, null, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as information and other failures as errors; each handler
                // rethrows the original exception unchanged.
                logger.Information("Taking the probe {ProbeId} was canceled.", probe.ProbeId);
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
        /// Execute a specific test.
        /// </summary>
        /// <param name="testId"></param>
        /// <returns></returns>
        public async Task ExecuteTestAsync(int testId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken)
        {
            // One scope serves the whole test execution and is captured by the script delegates
            // below, so those delegates are only valid while the script runs inside this using
            // block.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                //resolve services
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                var workspaceFactory = innerLifetimeScope.Resolve<WorkspaceFactory>();
                // A single transient workspace is shared by every ExecuteAsync call the script
                // makes.
                var workspace = workspaceFactory.GetWorkspace(WorkspaceMode.Transient);

                //get test
                var test = await testService.GetTestByIdAsync(testId, true);

                // Licensing is checked before any run exists, so a refused call leaves no Run row
                // and sends no messages or notifications.
                if (!licensingContext.IsLicensed)
                {
                    throw new NotLicensedException(NotLicensedScopeType.Datasource);
                }
                // check the method-license when the method is the CSharp-Method:
                if (test.MethodId.Equals(new Guid("83760781-ba96-48c5-b4e6-9c2eb58eec34")) && 
                    !licensingContext.IsFeatureAvailable(Feature.CSharpConsole))
                {
                    throw new NotLicensedException(NotLicensedScopeType.Method, Feature.CSharpConsole);
                }
                // Declared outside the try so the finally block can stamp FinishedAt on the run
                // once it exists.
                Run run = null;
                try
                {
                    // Shared by every notification of this execution so receivers can group them.
                    var scopeId = Guid.NewGuid();
                    var scriptContext = new ScriptContext()
                    {
                        TestId = test.TestId,
                        TestName = test.Name
                    };
                    // The run is saved before the script starts; each TestResult produced by
                    // ExecuteAsync is attached to its RunId.
                    run = await createRunAsync(runType, RunScopeEnum.Test, test.TestId, innerLifetimeScope);

                    scriptContext.RunId = run.RunId;
                    scriptContext.RunScope = run.RunScope.ToString().ToLower();
                    scriptContext.RunScopeIdentifier = run.RunScopeIdentifier;
                    scriptContext.RunType = run.RunType.ToString().ToLower();

                    logger.Information("Executing test {TestId} within run {RunId}.", test.TestId, run.RunId);
                    TestExecutionInitializing initMessage = new TestExecutionInitializing()
                    {
                        TestId = test.TestId,
                        RunId = run.RunId
                    };
                    // The messenger message goes out first, then the initializing notification;
                    // both carry the new RunId.
                    messenger.Send(initMessage);
                    await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionIsInitializingNotification.Build(
                        test, run, scopeId, commandId));

                    var globals = new ExecuteTestScriptGlobals()
                    {
                        Test = test
                    };
                    // Shared builder for this execution: Configure, SetComment, the issue setters,
                    // SetParameter and the parameter-list filters all write into it, and each
                    // ExecuteAsync or query call runs Build() at that moment. Example: a script
                    // that calls SetParameter("x", 1), runs QueryValue, then sets x to 2 and calls
                    // ExecuteAsync sees 1 in the query and 2 in the test.
                    var optionsBuilder = new ExecutionOptionsBuilder();
                    Action<Action<ExecutionOptionsBuilder>> funcConfigure = (optionsAction) =>
                    {
                        optionsAction.Invoke(optionsBuilder);
                    };
                    globals.Configure = funcConfigure;
                    globals.Context = scriptContext;
                    // Script API members are synchronous, so the async snippet lookup is waited
                    // with .Result; its failures reach the script wrapped in AggregateException.
                    Func<string, string> funcGetSnippet = (code) =>
                    {
                        return getSnippetAsync(code, innerLifetimeScope).Result;
                    };
                    globals.GetSnippet = funcGetSnippet;
                    Func<string, string, object, string> funcReplacePlaceholder = (body, key, value) =>
                    {
                        return replacePlaceholder(body, key, value, innerLifetimeScope);
                    };
                    globals.ReplacePlaceholder = funcReplacePlaceholder;

                    // Captured by the ExecuteAsync delegate and raised after each call, so
                    // repeated calls within one script get distinct sequences. Example: two calls
                    // store TestResults with ExecutionSequence 0 and 1, while the returned
                    // summaries report 1 and 2 because each summary is built after the increment.
                    int executionSequence = 0;
                    // The script's ExecuteAsync: sends the started message and running
                    // notification, creates and evaluates one TestResult through executeTestAsync,
                    // then sends the finished message and notification and returns a summary.
                    // Cancellation is rethrown to the script; any other failure is logged and
                    // absorbed, leaving TestResultId 0 and a null status in the summary.
                    Func<Task<TestResultSummary>> funcExecuteDoAsync = async () =>
                    {
                        TestResult testResult = null;
                        try
                        {
                            var startMessage = new TestExecutionStarted()
                            {
                                TestId = test.TestId,
                                RunId = run.RunId
                            };
                            messenger.Send(startMessage);
                            await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestInstanceExecutionIsRunningNotification.Build(
                                test, run, scopeId, executionSequence, commandId));

                            // Options are built at call time, so everything the script configured
                            // before ExecuteAsync is part of this execution.
                            var executeOptions = optionsBuilder.Build();
                            testResult = await executeTestAsync(test, run, executionSequence, scopeId, executeOptions, workspace, innerLifetimeScope, cancellationToken);
                            //sanity check
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        catch (OperationCanceledException cex)
                        {
                            this.logger.Information("Executing the test {TestId} was canceled within run {RunId}!", test.TestId, run.RunId);
                            TestExecutionCanceled cancelMessage = new TestExecutionCanceled()
                            {
                                TestResultId = testResult.TestResultId,
                                TestId = test.TestId,
                                RunId = run.RunId
                            };
                            messenger.Send(cancelMessage);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Absorbing the failure lets the script continue; executeTestAsync has
                            // already saved the Exception status on its TestResult before
                            // rethrowing.
                            this.logger.Error(ex, "An error occured while executing the test {TestId} within run {RunId}!", test.TestId, run.RunId);
                        }
                        // Sent after successful and absorbed-failure executions alike; testResult
                        // may be null, hence the null-conditional id.
                        TestExecutionFinished finishMessage = new TestExecutionFinished()
                        {
                            TestResultId = testResult?.TestResultId,
                            TestId = test.TestId,
                            RunId = run.RunId
                        };
                        messenger.Send(finishMessage);
                        // The notification carries the status name in upper case and the summary
                        // below in lower case; for example Success becomes SUCCESS here and
                        // success in the summary, and both are null when no TestResult came back.
                        await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestInstanceExecutionFinishedNotification.Build(
                            test, run, scopeId, executionSequence, commandId, testResult != null ? ((TestResultStatusEnum)testResult.StatusId).ToString().ToUpper() : null));

                        // Raised before the summary is built, so this summary shows the new value
                        // and the next call stores one higher.
                        executionSequence++;
                        return new TestResultSummary()
                        {
                            RunId = run.RunId,
                            TestId = test.TestId,
                            ExecutionSequence = executionSequence,
                            TestResultId = testResult != null ? testResult.TestResultId : 0,
                            TestResultStatus = testResult != null ? ((TestResultStatusEnum)testResult.StatusId).ToString().ToLower() : null
                        };
                    };
                    globals.ExecuteAsync = funcExecuteDoAsync;

                    //Script API
                    Action<string> funcSetComment = (comment) =>
                    {
                        // The comment is kept on the shared builder; the next ExecuteAsync builds
                        // options from it, and createTestResultAsync records options.Comment on
                        // the new TestResult.
                        optionsBuilder.SetComment(comment);
                    };
                    globals.SetComment = funcSetComment;
                    Action<string> funcSetIssueIdentifier = (identifier) =>
                    {
                        // The issue setters store their values as builder parameters under the
                        // internal issue names, so they travel with the other parameters into the
                        // options of the next execution or query.
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_IDENTIFIER, identifier);
                    };
                    globals.SetIssueIdentifier = funcSetIssueIdentifier;

                    Action<string> funcSetIssueTitle = (Title) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_TITLE, Title);
                    };
                    globals.SetIssueTitle = funcSetIssueTitle;

                    Action<string> funcSetIssueDescription = (Description) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_DESCRIPTION, Description);
                    };
                    globals.SetIssueDescription = funcSetIssueDescription;

                    Action<string> funcSetIssueAssignedTo = (AssignedToUserId) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_ASSIGNEDTO, AssignedToUserId);
                    };
                    globals.SetIssueAssignedTo = funcSetIssueAssignedTo;

                    Action<string> funcSetIssueOwnedBy = (OwnedByUserId) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_OWNEDBY, OwnedByUserId);
                    };
                    globals.SetIssueOwnedBy = funcSetIssueOwnedBy;

                    Action<string, object> funcSetParameter = (name, value) =>
                    {
                        // Script parameters land in the shared builder; applyQueryParameters later
                        // matches them to placeholders without regard to case, and
                        // createTestResultAsync records them with the result.
                        setParameter(name, value, optionsBuilder, innerLifetimeScope);
                    };
                    globals.SetParameter = funcSetParameter;
                    Func<string, object> funcGetParameter = (name) =>
                    {
                        // Reads back from the same builder, so it also returns the global instance
                        // parameters pushed in before the script starts.
                        return getParameter(name, optionsBuilder, innerLifetimeScope);
                    };
                    globals.GetParameter = funcGetParameter;

                    Func<string, IList<ParameterListItem>> funcGetParameterListItems = (code) =>
                    {
                        // Blocks on getParameterListItemsAsync; the filter used, if any, is the
                        // one registered for the same code on this builder.
                        return getParameterListItems(code, optionsBuilder, innerLifetimeScope);
                    };
                    globals.GetParameterListItems = funcGetParameterListItems;

                    Action<string, long> funcFilterParameterListById = (code, id) =>
                    {
                        // Filters by item id through the reserved field name __id.
                        filterParameterListById(code, id, optionsBuilder, innerLifetimeScope);
                    };
                    globals.FilterParameterListById = funcFilterParameterListById;

                    Action<string, long[]> funcFilterParameterListByIds = (code, ids) =>
                    {
                        // All ids go into one multi-value filter on __id.
                        filterParameterListByIds(code, ids, optionsBuilder, innerLifetimeScope);
                    };
                    globals.FilterParameterListByIds = funcFilterParameterListByIds;

                    Action<string, string, object> funcFilterParameterListByFieldValue = (code, field, value) =>
                    {
                        filterParameterListByFieldValue(code, field, value, optionsBuilder, innerLifetimeScope);
                    };
                    globals.FilterParameterListByFieldValue = funcFilterParameterListByFieldValue;

                    Action<string, string, object[]> funcFilterParameterListByFieldValues = (code, field, values) =>
                    {
                        // Multi-value variant for an arbitrary field; the array is turned into a
                        // list for the builder.
                        filterParameterListByFieldValues(code, field, values, optionsBuilder, innerLifetimeScope);
                    };
                    globals.FilterParameterListByFieldValues = funcFilterParameterListByFieldValues;

                    Func<string, string, object> funcQueryValue = (datasourceName, query) =>
                    {
                        // Options are built at call time so the query sees the parameters set so
                        // far; the blocking .Result makes the script wait for the datasource.
                        var executeOptions = optionsBuilder.Build();
                        return this.queryValueAsync<object>(datasourceName, query, executeOptions, innerLifetimeScope, cancellationToken: cancellationToken).Result;
                    };
                    globals.QueryValue = funcQueryValue;

                    Func<string, string, IList<object>> funcQueryList = (datasourceName, query) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        return this.queryListAsync<object>(datasourceName, query, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                    };
                    globals.QueryList = funcQueryList;

                    Func<string, string, DataTable> funcQueryTable = (datasourceName, query) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        return queryTableAsync(datasourceName, query, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                    };
                    globals.QueryTable = funcQueryTable;
                    Action<string, string> actionExecuteCommand = (datasourceName, command) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        // Commands get the same placeholder substitution as queries; Wait()
                        // surfaces failures to the script as AggregateException.
                        executeCommandAsync(datasourceName, command, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Wait();
                    };
                    globals.ExecuteCommand = actionExecuteCommand;

                    Action<long, string, object> funcAttachToTestResult = (testResultId, attachmentName, data) =>
                    {
                        // Opens its own DomainContext per call and saves immediately, independent
                        // of the ExecuteAsync that produced the id.
                        attachToTestResult(testResultId, attachmentName, data, innerLifetimeScope);
                    };
                    globals.AttachToTestResult = funcAttachToTestResult;

                    Action<string> actionLogDebug = new Action<string>((message) =>
                    {
                        // The script's text is passed to Serilog as a message template, so braces
                        // inside it are read as property placeholders.
                        logger.Debug(message);
                    });
                    globals.LogDebug = actionLogDebug;
                    Action<string> actionLogInfo = new Action<string>((message) =>
                    {
                        logger.Information(message);
                    });
                    globals.LogInfo = actionLogInfo;
                    Action<string> actionLogWarning = new Action<string>((message) =>
                    {
                        logger.Warning(message);
                    });
                    globals.LogWarning = actionLogWarning;
                    Action<Exception, string> actionLogError = new Action<Exception, string>((exception, message) =>
                    {
                        logger.Error(exception, message);
                    });
                    globals.LogError = actionLogError;

                    // Global instance parameters are pushed into the builder before the script
                    // runs, so the script sees them from its first statement and can overwrite
                    // them with SetParameter.
                    foreach (var instanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                    {
                        var Value = instanceService.GetInstanceParameterValue(instanceParameter);
                        globals.SetParameter.Invoke(instanceParameter.Name, Value);
                    }

                    //load used namespaces
                    List<string> usings = new List<string>();

                    //attach used methods from scripting manager.
                    string script = scriptingManager.AttachScriptMethodsToControlScript(test.ControlScript, ref usings);

                    // The script may import the namespaces the scripting manager added to usings
                    // and use types from the assemblies containing Startup and DomainContext.
                    ScriptOptions so = ScriptOptions.Default
                        .WithImports(usings)
                        .WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);

                    try
                    {
                        // Binding to ExecuteTestScriptGlobals makes the delegates assigned above
                        // callable by their plain names inside the script.
                        var controlScript = CSharpScript.Create(script, so, typeof(ExecuteTestScriptGlobals));
                        // Only Error diagnostics stop execution; warnings are dropped, and
                        // compilation honours the cancellation token.
                        var diagnostics = controlScript.Compile(cancellationToken).Where(msg => msg.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToList();
                        // The ScriptCompilationException thrown for errors is caught by the outer
                        // catch below, which publishes an exception notification and rethrows it
                        // to the caller.
                        if (diagnostics.Count > 0)
                        {
                            // Loggen alle Compiler-Fehler
                            diagnostics.ForEach(error =>
                            {
                                this.logger.Error("Script-Error: {Message}", error.GetMessage());
                            });
                            //If there are any compiler failures abort the test.
                            throw new ScriptCompilationException("Cannot execute the ControlScript because there are script errors that need to be fixed.", diagnostics);
                        }
                        else
                        {
                            //Send
                            await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionIsRunningNotification.Build(
                                test, run, scopeId, commandId));
                            // From here the script drives execution; each ExecuteAsync it calls
                            // creates one TestResult under this run.
                            await controlScript.RunAsync(globals, cancellationToken);

                            // Re-read together with its TestResults because those results were
                            // written through other contexts while the script ran.
                            run = await reloadRunAsync(run.RunId, innerLifetimeScope);

                            // All() on an empty set is true, so a script that never calls
                            // ExecuteAsync is reported as succeeded; a single result with any
                            // other status, Exception or Canceled included, yields the failed
                            // notification.
                            if (run.TestResults.All(tr => tr.StatusId == (int)TestResultStatusEnum.Success))
                            {
                                await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionFinishedNotification.BuildSucceeded(
                                    test, run, scopeId, commandId));
                            }
                            else
                            {
                                await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionFinishedNotification.BuildFailed(
                                    test, run, scopeId, commandId));
                            }
                            
                            this.logger.Information("Finished executing test {TestId} within run {RunId}.", test.TestId, run.RunId);
                        }
                    }
                    catch (OperationCanceledException cex)
                    {
                        // Cancellation is reported but not rethrown: the method returns normally
                        // and the finally block still finishes the run.
                        await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionFinishedNotification.BuildCanceled(
                            test, run, scopeId, commandId));
                        this.logger.Information("Canceled test {TestId} within run {RunId}.", test.TestId, run.RunId);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, compilation errors included, is published together
                        // with the exception before being rethrown.
                        await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.TestExecutionFinishedNotification.BuildException(
                            test, run, scopeId, commandId, ex));
                        this.logger.Information("Finished executing test {TestId} with an exception within run {RunId}.", test.TestId, run.RunId);
                        // Im Fehlerfall einen Fehler werfen, weil FRONTEND sonst nicht korrekt reagiert.
                        // Das passiert, wenn eine Exception in einem Script auftritt und das Script nicht korrekt beendet wird.
                        // Ab diesem Zeitpunkt gibt es folgendes Problem: Es liegt ein verwaistes (nicht beendetes) RUN vor - der Test steckt im 
                        // Status "Running" fest. Es gib zwar eine weitere Möglichkeit dies Transaktionell zurückzuführen
                        // immer mit dem RunId des letzten durchgeführten Runs. Wenn aber ein Fehler vorliegt, steckt dieser Test im "Running"-Status fest.

                        throw;
                    }


                }
                finally // 03.06.2021
                {
                    // Runs after success, cancellation and failure alike and stamps FinishedAt; an
                    // exception raised here replaces any exception already leaving the try.
                    try
                    {
                        run = await finishRunAsync(run.RunId, innerLifetimeScope);
                    }
                    catch (Exception)
                    {
                        // Exception tritt (zurzeit) nur im starken Fehlerfall auf
                        throw;
                    }
                }
            }
        }


        /// <summary>
        /// Execute a specific suite.
        /// </summary>
        /// <param name="suiteId"></param>
        /// <returns></returns>
        public async Task ExecuteSuiteAsync(int suiteId, RunTypeEnum runType, string commandId, CancellationToken cancellationToken)
        {
            // One scope serves the whole suite and is captured by the suite script delegates; each
            // batch of tests begins its own nested scope from it.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var suiteService = innerLifetimeScope.Resolve<ISuiteService>();
                var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                var workspaceFactory = innerLifetimeScope.Resolve<WorkspaceFactory>();
                var workspace = workspaceFactory.GetWorkspace(WorkspaceMode.Transient);
                var suite = await suiteService.GetSuiteByIdAsync(suiteId, false, true);

                logger.Information("Starting execution of suite {SuiteId}.", suite.SuiteId);

                var scriptContext = new ScriptContext()
                {
                    SuiteId = suite.SuiteId,
                    SuiteName = suite.Name
                };

                // One run covers the suite: every test the script starts records its TestResults
                // under this RunId.
                var run = await createRunAsync(runType, RunScopeEnum.Suite, suite.SuiteId, innerLifetimeScope);
                scriptContext.RunId = run.RunId;
                scriptContext.RunScope = run.RunScope.ToString().ToLower();
                scriptContext.RunScopeIdentifier = run.RunScopeIdentifier;
                scriptContext.RunType = run.RunType.ToString().ToLower();
                // Groups the suite's running and finished notifications.
                Guid scopeId = Guid.NewGuid();
                SuiteExecutionStarted startMessage = new SuiteExecutionStarted()
                {
                    SuiteId = suiteId,
                    RunId = run.RunId
                };
                messenger.Send(startMessage);
                await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.SuiteExecutionIsRunningNotification.Build(
                    suite, run, commandId, scopeId));
                // Filled in the finally block from the statistics engine; while null, every count
                // in the final notification is 0.
                TestResultStatItem stats = null;
                try
                {
                    // Suite-level builder. Each batch of tests takes a Build() of it at call time,
                    // and each test in executeTestsAsync then gets its own builder created from
                    // those options.
                    var optionsBuilder = new ExecutionOptionsBuilder();
                    var suiteGlobals = new ExecuteSuiteScriptGlobals();
                    Action<Action<ExecutionOptionsBuilder>> funcConfigure = (optionsAction) =>
                    {
                        optionsAction.Invoke(optionsBuilder);
                    };
                    suiteGlobals.Configure = funcConfigure;
                    suiteGlobals.Context = scriptContext;
                    Func<string, string, object, string> funcReplacePlaceholder = (body, key, value) =>
                    {
                        return replacePlaceholder(body, key, value, innerLifetimeScope);
                    };
                    suiteGlobals.ReplacePlaceholder = funcReplacePlaceholder;

                    Action<string, object> funcSetParameter = (name, value) =>
                    {
                        setParameter(name, value, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.SetParameter = funcSetParameter;
                    Func<string, object> funcGetParameter = (name) =>
                    {
                        return getParameter(name, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.GetParameter = funcGetParameter;

                    Func<string, IList<ParameterListItem>> funcGetParameterListItems = (code) =>
                    {
                        return getParameterListItems(code, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.GetParameterListItems = funcGetParameterListItems;

                    Action<string, long> funcFilterParameterListById = (code, id) =>
                    {
                        filterParameterListById(code, id, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.FilterParameterListById = funcFilterParameterListById;

                    Action<string, long[]> funcFilterParameterListByIds = (code, ids) =>
                    {
                        filterParameterListByIds(code, ids, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.FilterParameterListByIds = funcFilterParameterListByIds;

                    Action<string, string, object> funcFilterParameterListByFieldValue = (code, field, value) =>
                    {
                        filterParameterListByFieldValue(code, field, value, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.FilterParameterListByFieldValue = funcFilterParameterListByFieldValue;

                    Action<string, string, object[]> funcFilterParameterListByFieldValues = (code, field, values) =>
                    {
                        filterParameterListByFieldValues(code, field, values, optionsBuilder, innerLifetimeScope);
                    };
                    suiteGlobals.FilterParameterListByFieldValues = funcFilterParameterListByFieldValues;

                    // Returns ids of the suite's active, non-deleted tests whose comma-separated
                    // Tags contain the tag. Suite membership is filtered in the database; the
                    // split runs in memory after ToList, comparing entries exactly and
                    // case-sensitively without trimming. Example: Tags "daily,smoke" matches
                    // "smoke", but "daily, smoke" yields the entry " smoke" and does not.
                    Func<string, List<int>> funcGetTestIdsByTag = (tag) =>
                    {
                        // A nested scope gives each call its own DomainContext.
                        using (var innerScope = innerLifetimeScope.BeginLifetimeScope())
                        {
                            var domainContext = innerScope.Resolve<DomainContext>();
                            //get test ids by tag
                            var result0 = domainContext.Suites
                                .Where(s => s.SuiteId.Equals(suite.SuiteId))
                                .SelectMany(s => s.Tests)
                                .Select(st => st.Test)
                                .Where(t => t.IsActive && !t.IsDeleted);
                            var result1 = result0
                                .Select(t => new { t.TestId, t.Tags })
                                .ToList()
                                .Where(t => !string.IsNullOrWhiteSpace(t.Tags));
                            var result2 = result1
                                .Where(t => t.Tags.Split(',').Contains(tag));
                            var result3 = result2
                                .Select(t => t.TestId);
                            return result3.ToList();
                        }
                    };
                    suiteGlobals.GetTestIdsByTag = funcGetTestIdsByTag;
                    // Degree used by the synchronous script members; the async members take the
                    // degree from the script.
                    int degreeOfParallelism = 1;
                    // Runs the given test ids: loads the matching non-deleted tests in a fresh
                    // scope, builds the suite options, copies the script context and hands
                    // everything to executeTestsAsync under the suite run. IsActive is not checked
                    // here, so explicitly listed inactive tests run, and ids that match nothing
                    // are skipped without error.
                    Func<List<int>, int, Task<SuiteResultSummary>> funcExecuteTestsByIdsAsync = async (testIds, maxDegreeOfParallelism) =>
                    {
                        // Task.Run moves the synchronous work of executeTestsAsync, including its
                        // blocking Parallel.ForEach, off the script's thread.
                        return await Task.Run(async () =>
                        {
                            using (var execLifetimeScope = innerLifetimeScope.BeginLifetimeScope())
                            {
                                var domainContext = execLifetimeScope.Resolve<DomainContext>();
                                var tests = await domainContext.Tests
                                    .Where(t => testIds.Contains(t.TestId) && !t.IsDeleted)
                                    .ToListAsync();
                                var optionsExec = optionsBuilder.Build();
                                // A JSON round trip gives each batch its own ScriptContext object,
                                // separate from the suite's instance.
                                ScriptContext scriptContextExec = JsonConvert.DeserializeObject<ScriptContext>(JsonConvert.SerializeObject(scriptContext));
                                var testExecutionResults = await executeTestsAsync(tests, run, maxDegreeOfParallelism, optionsExec, scriptContextExec, workspace, cancellationToken, execLifetimeScope);
                                return new SuiteResultSummary()
                                {
                                    RunId = run.RunId,
                                    TestResults = testExecutionResults
                                };
                            }
                        });  
                    };
                    // Synchronous variant with degree 1; .Result wraps failures in
                    // AggregateException for the script.
                    Func<List<int>, SuiteResultSummary> funcExecuteTestsByIds = (testIds) =>
                    {
                        return funcExecuteTestsByIdsAsync(testIds, degreeOfParallelism).Result;
                    };
                    suiteGlobals.ExecuteTestsByIdsAsync = funcExecuteTestsByIdsAsync;
                    suiteGlobals.ExecuteTestsByIds = funcExecuteTestsByIds;
                    // Reduces the passed tests to their ids and re-reads them in
                    // ExecuteTestsByIdsAsync, so in-memory changes to the Test objects play no
                    // part.
                    Func<List<Test>, int, Task<SuiteResultSummary>> funcExecuteTestsAsync = async (tests, maxDegreeOfParallelism) =>
                     {
                         using (var execLifetimeScope = innerLifetimeScope.BeginLifetimeScope())
                         {
                             var domainContext = execLifetimeScope.Resolve<DomainContext>();
                             var testIds = tests
                               .Select(t => t.TestId)
                               .ToList();
                             return await funcExecuteTestsByIdsAsync(testIds, maxDegreeOfParallelism);
                         }
                     };
                    Func<List<Test>, SuiteResultSummary> funcExecuteTests = (tests) =>
                    {
                        return funcExecuteTestsAsync(tests, degreeOfParallelism).Result;
                    };
                    suiteGlobals.ExecuteTestsAsync = funcExecuteTestsAsync;
                    suiteGlobals.ExecuteTests = funcExecuteTests;
                    // Selects ids of this suite's active, non-deleted tests in one database query,
                    // then runs them like ExecuteTestsByIdsAsync.
                    Func<int, Task<SuiteResultSummary>> funcExecuteActiveTestsAsync = async (maxDegreeOfParallelism) =>
                    {
                        return await Task.Run(async() =>
                        {
                            using (var execLifetimeScope = innerLifetimeScope.BeginLifetimeScope())
                            {
                                var domainContext = execLifetimeScope.Resolve<DomainContext>();
                                var testIds = await domainContext.Tests
                                    .Where(t => domainContext.Suites.Where(s => s.SuiteId.Equals(suite.SuiteId)).SelectMany(s => s.Tests).Select(st => st.Test).Where(t => t.IsActive && !t.IsDeleted).Select(t => t.TestId).Contains(t.TestId) && !t.IsDeleted)
                                    .Select(t => t.TestId)
                                    .ToListAsync();
                                return await funcExecuteTestsByIdsAsync(testIds, maxDegreeOfParallelism);
                            }
                        });
                    };
                    Func<SuiteResultSummary> funcExecuteActiveTests = () =>
                    {
                        return funcExecuteActiveTestsAsync(degreeOfParallelism).Result;
                    };
                    suiteGlobals.ExecuteActiveTestsAsync = funcExecuteActiveTestsAsync;
                    suiteGlobals.ExecuteActiveTests = funcExecuteActiveTests;
                    // Goes through suiteGlobals at call time, so it uses whatever delegates the
                    // globals hold when the script calls it.
                    Func<string, int, Task<SuiteResultSummary>> funcExecuteTestsByTagAsync = async (tag, maxDegreeOfParallelism) =>
                    {
                        var testIds = suiteGlobals.GetTestIdsByTag(tag);
                        return await suiteGlobals.ExecuteTestsByIdsAsync(testIds, maxDegreeOfParallelism);
                    };
                    suiteGlobals.ExecuteTestsByTagAsync = funcExecuteTestsByTagAsync;
                    Func<string, SuiteResultSummary> funcExecuteTestsByTag = (tag) =>
                    {
                        return suiteGlobals.ExecuteTestsByTagAsync(tag, degreeOfParallelism).Result;
                    };
                    suiteGlobals.ExecuteTestsByTag = funcExecuteTestsByTag;
                    Func<string, string> funcGetSnippet = (code) =>
                    {
                        return getSnippetAsync(code, innerLifetimeScope).Result;
                    };
                    suiteGlobals.GetSnippet = funcGetSnippet;
                    Func<string, string, object> funcQueryValue = (datasourceName, query) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        // Suite-level queries build their options from the suite builder, not from
                        // any test's builder.
                        return this.queryValueAsync<object>(datasourceName, query, executeOptions, innerLifetimeScope, cancellationToken: cancellationToken).Result;
                    };
                    suiteGlobals.QueryValue = funcQueryValue;
                    Func<string, string, IList<object>> funcQueryList = (datasourceName, query) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        return this.queryListAsync<object>(datasourceName, query, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                    };
                    suiteGlobals.QueryList = funcQueryList;

                    Func<string, string, DataTable> funcQueryTable = (datasourceName, query) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        return queryTableAsync(datasourceName, query, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                    };
                    suiteGlobals.QueryTable = funcQueryTable;

                    Action<string, string> actionExecuteCommand = (datasourceName, command) =>
                    {
                        var executeOptions = optionsBuilder.Build();
                        executeCommandAsync(datasourceName, command, innerLifetimeScope, executeOptions, cancellationToken: cancellationToken).Wait();
                    };
                    suiteGlobals.ExecuteCommand = actionExecuteCommand;

                    Action<string> funcSetIssueIdentifier = (identifier) =>
                    {
                        // Issue values set at suite level reach tests through the options each
                        // later batch builds from this builder.
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_IDENTIFIER, identifier);
                    };
                    suiteGlobals.SetIssueIdentifier = funcSetIssueIdentifier;

                    Action<string> funcSetIssueTitle = (Title) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_TITLE, Title);
                    };
                    suiteGlobals.SetIssueTitle = funcSetIssueTitle;

                    Action<string> funcSetIssueDescription = (Description) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_DESCRIPTION, Description);
                    };
                    suiteGlobals.SetIssueDescription = funcSetIssueDescription;

                    Action<string> funcSetIssueAssignedTo = (AssignedToUserId) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_ASSIGNEDTO, AssignedToUserId);
                    };
                    suiteGlobals.SetIssueAssignedTo = funcSetIssueAssignedTo;

                    Action<string> funcSetIssueOwnedBy = (OwnedByUserId) =>
                    {
                        optionsBuilder.SetParameter(InternalParameters.ISSUE_OWNEDBY, OwnedByUserId);
                    };
                    suiteGlobals.SetIssueOwnedBy = funcSetIssueOwnedBy;

                    Action<string> actionLogDebug = new Action<string>((message) =>
                    {
                        logger.Debug(message);
                    });
                    suiteGlobals.LogDebug = actionLogDebug;
                    Action<string> actionLogInfo = new Action<string>((message) =>
                    {
                        logger.Information(message);
                    });
                    suiteGlobals.LogInfo = actionLogInfo;
                    Action<string> actionLogWarning = new Action<string>((message) =>
                    {
                        logger.Warning(message);
                    });
                    suiteGlobals.LogWarning = actionLogWarning;
                    Action<Exception, string> actionLogError = new Action<Exception, string>((exception, message) =>
                    {
                        logger.Error(exception, message);
                    });
                    suiteGlobals.LogError = actionLogError;


                    // Global instance parameters seed the suite builder and thus every test batch
                    // built from it afterwards.
                    foreach (var InstanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                    {
                        var Value = instanceService.GetInstanceParameterValue(InstanceParameter);
                        suiteGlobals.SetParameter.Invoke(InstanceParameter.Name, Value);
                    }

                    //load used namespaces
                    List<string> usings = new List<string>();

                    //attach used methods from scripting manager.
                    string script = scriptingManager.AttachScriptMethodsToControlScript(suite.ControlScript, ref usings);

                    ScriptOptions so = ScriptOptions.Default
                        .WithImports(usings)
                        .WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);

                    try
                    {
                        // Bound to ExecuteSuiteScriptGlobals, so the suite script sees the suite
                        // delegates assigned above.
                        var controlScript = CSharpScript.Create(script, so, typeof(ExecuteSuiteScriptGlobals), null);
                        //If there are any compiler failures abort the test.
                        var diagnostics = controlScript.Compile(cancellationToken).Where(msg => msg.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToList();
                        if (diagnostics.Count > 0)
                        {
                            // Loggen alle Compiler-Fehler
                            diagnostics.ForEach(error =>
                            {
                                this.logger.Error("Suite-Script-Error: {Message}", error.GetMessage());
                            });
                            throw new ScriptCompilationException("Cannot execute the Suite-ControlScript because there are script errors that need to be fixed.", diagnostics);
                        }
                        else
                        {
                            // Blocks on the script; GetAwaiter().GetResult() rethrows the script's
                            // own exception rather than an AggregateException.
                            controlScript.RunAsync(suiteGlobals, cancellationToken).GetAwaiter().GetResult();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is logged and absorbed; the finally block still finishes
                        // the run and reports it.
                        this.logger.Information("The execution of the suite {SuiteId} was canceled.", suite.SuiteId);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Runs whether the script succeeded, failed or was cancelled: stamps
                    // FinishedAt, re-reads the run with its results, fetches statistics, re-sends
                    // TestExecutionFinished per result and then the suite messages.
                    try
                    {

                        run = await finishRunAsync(run.RunId, innerLifetimeScope);
                        //Werte ändern  , inhalte im Suite- Controlscript (Aufruf DataFrames exportieren erst nach Durchführung der Tests möglich)
                        run = await testService.GetRunByIdAsync(run.RunId, true);
                        // Takes the statistics entry for this run; when the returned items hold
                        // none with this RunId, stats stays null and the notification reports zero
                        // counts.
                        stats = (await innerLifetimeScope.Resolve<IStatisticsEngine>().GetTestResultStatisticsAsync(RunScopeEnum.Suite, suiteId, 0, 1)).Items.FirstOrDefault(i => i.RunId == run.RunId);

                        // Finished messages for the suite's results are sent in parallel, so their
                        // order is not fixed; the suite-finished message follows once all of them
                        // are sent.
                        Parallel.ForEach(run.TestResults, (testresult) =>
                        {
                            TestExecutionFinished finishMessage = new TestExecutionFinished()
                            {
                                TestResultId = testresult.TestResultId,
                                TestId = testresult.TestId,
                                RunId = run.RunId
                            };
                            messenger.Send(finishMessage);
                        });
                        SuiteExecutionFinished suiteMessage = new SuiteExecutionFinished()
                        {
                            SuiteId = suiteId,
                            RunId = run.RunId
                        };
                        messenger.Send(suiteMessage);
                        await notificationEngine.PublishNotificationAsync(VELVERO.BrameLia.Server.Domain.Notifications.SuiteExecutionFinishedNotification.Build(
                            suite, run, commandId, scopeId, stats?.TotalCount ?? 0, stats?.SucceededCount ?? 0, stats?.FailedCount ?? 0, stats?.ExceptionsCount ?? 0, stats?.NotEnoughProbesCount ?? 0, stats?.NotEvaluatedCount ?? 0, stats?.ExecutingCount ?? 0));
                    }
                    catch (Exception)
                    {
                        // Exception tritt (zurzeit) nur im starken Fehlerfall auf
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stored instance parameter into a typed value. ValueJson holds an object with a
        /// value property; when IsEncrypted is set it is Base64 of UTF-8 JSON protected with DPAPI,
        /// unprotected first, and a null ValueJson then yields null. Example: Type Integer with
        /// {"value": 42} yields the int 42; Password is read like String, and an unlisted type
        /// throws NotImplementedException.
        /// </summary>
        private object getInstanceParameterValue(InstanceParameter parameter)
        {
            string unencryptedJson = parameter.ValueJson;
            if (parameter.IsEncrypted)
            {
                if (unencryptedJson == null)
                {
                    return null;
                }
                // The Secret is going to be encrypt in this way:
                byte[] secretArray = Convert.FromBase64String(unencryptedJson.ToString());
                // LocalMachine scope means the value can be unprotected only on the machine that
                // protected it.
                byte[] decryptArray = System.Security.Cryptography.ProtectedData.Unprotect(secretArray, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                unencryptedJson = Encoding.UTF8.GetString(decryptArray);
            }
            var valueJson = JObject.Parse(unencryptedJson);
            switch (parameter.Type)
            {
                case ParameterType.Boolean:
                    return valueJson["value"].Value<bool>();
                case ParameterType.DateTime:
                    return valueJson["value"].Value<DateTime>();
                case ParameterType.Integer:
                    return valueJson["value"].Value<int>();
                case ParameterType.Numeric:
                    return valueJson["value"].Value<decimal>();
                case ParameterType.String:
                case ParameterType.Password:
                    return valueJson["value"].Value<string>();
                default:
                    throw new NotImplementedException($"The InstanceParameter-type '{parameter.Type}' is not implemented!");
            }
        }

        /// <summary>
        /// Runs a batch of tests under one run, at most maxDegreeOfParallelism at once. Each test
        /// gets its own scope, a cloned ScriptContext, its own options builder and its own compiled
        /// control script. Failures are collected per test so the others continue; afterwards
        /// cancellation is logged and swallowed, a single failure is rethrown as itself, and
        /// several are rethrown as an AggregateException. The work completes synchronously before
        /// the finished task is returned with the collected summaries.
        /// </summary>
        private Task<List<TestResultSummary>> executeTestsAsync(List<Test> tests, Run run, int maxDegreeOfParallelism, ExecutionOptions options, ScriptContext scriptContext, IWorkspace workspace, CancellationToken cancellationToken, ILifetimeScope currentLifetimeScope)
        {
            var exceptions = new ConcurrentQueue<Exception>();
            var testResultSummaries = new ConcurrentQueue<TestResultSummary>();
            try
            {
                // ParallelOptions throws ArgumentOutOfRangeException for 0 or values below -1, and
                // -1 means no limit; such an error lands in the last catch below, which logs it
                // and returns an empty list.
                Parallel.ForEach(tests, new ParallelOptions()
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism
                },
                (test) =>
                {
                    // Each test's delegates capture this iteration scope, so they are only valid
                    // during this iteration.
                    using (var iterationLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
                    {
                        try
                        {
                            this.logger.Information("Executing test {TestId} within run {RunId}.", test.TestId, run.RunId);
                            //Clone ScriptContext, because additional properties can be set for every execution.
                            var clonedScriptContext = JsonConvert.DeserializeObject<ScriptContext>(JsonConvert.SerializeObject(scriptContext));
                            clonedScriptContext.TestId = test.TestId;
                            clonedScriptContext.TestName = test.Name;
                            var scopeId = Guid.NewGuid();
                            var globals = new ExecuteTestScriptGlobals()
                            {
                                Test = test
                            };
                            // Started from the batch options, so the test script begins with the
                            // suite's parameters and settings and can add to them.
                            var optionsBuilder = new ExecutionOptionsBuilder(options);
                            Action<Action<ExecutionOptionsBuilder>> funcConfigure = (optionsAction) =>
                            {
                                optionsAction.Invoke(optionsBuilder);
                            };
                            globals.Configure = funcConfigure;
                            globals.Context = clonedScriptContext;
                            Func<string, string> funcGetSnippet = (code) =>
                            {
                                return getSnippetAsync(code, iterationLifetimeScope).Result;
                            };
                            globals.GetSnippet = funcGetSnippet;
                            Func<string, string, object, string> funcReplacePlaceholder = (body, key, value) =>
                            {
                                return replacePlaceholder(body, key, value, iterationLifetimeScope);
                            };
                            globals.ReplacePlaceholder = funcReplacePlaceholder;

                            // Counts ExecuteAsync calls of this test alone; each test in the batch
                            // starts at 0.
                            int executionSequence = 0;
                            // Unlike the single-test variant, this sends no running or finished
                            // notifications, rethrows every failure to the script, and adds its
                            // summary to the queue the batch returns.
                            Func<Task<TestResultSummary>> funcExecuteDoAsync = async () =>
                            {
                                TestResult testResult = null;
                                try
                                {
                                    var executeOptions = optionsBuilder.Build();
                                    // executeTestOfSuiteAsync sends the started message itself,
                                    // including the new TestResultId.
                                    testResult = await executeTestOfSuiteAsync(test, run, executionSequence, scopeId, executeOptions, workspace, iterationLifetimeScope, cancellationToken);
                                    //sanity check
                                    cancellationToken.ThrowIfCancellationRequested();
                                }
                                catch (OperationCanceledException ocex)
                                {
                                    this.logger.Information("The execution of the test {TestId} was canceled within run {RunId}!", test.TestId, run.RunId);
                                    TestExecutionCanceled cancelMessage = new TestExecutionCanceled()
                                    {
                                        TestResultId = testResult.TestResultId,
                                        TestId = test.TestId,
                                        RunId = run.RunId
                                    };
                                    messenger.Send(cancelMessage);
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                                // Reached only when the execution succeeded, so failed executions
                                // add no summary.
                                executionSequence++;
                                var testResultSummary = new TestResultSummary()
                                {
                                    RunId = run.RunId,
                                    TestId = test.TestId,
                                    ExecutionSequence = executionSequence,
                                    TestResultId = testResult != null ? testResult.TestResultId : 0,
                                    TestResultStatus = testResult != null ? ((TestResultStatusEnum)testResult.StatusId).ToString().ToLower() : null
                                };
                                // A ConcurrentQueue because tests of the batch may finish on
                                // different threads.
                                testResultSummaries.Enqueue(testResultSummary);
                                return testResultSummary;
                            };
                            globals.ExecuteAsync = funcExecuteDoAsync;

                            //Script API
                            Action<string> funcSetComment = (comment) =>
                            {
                                optionsBuilder.SetComment(comment);
                            };
                            globals.SetComment = funcSetComment;
                            Action<string> funcSetIssueIdentifier = (identifier) =>
                            {
                                optionsBuilder.SetParameter(InternalParameters.ISSUE_IDENTIFIER, identifier);
                            };
                            globals.SetIssueIdentifier = funcSetIssueIdentifier;

                            Action<string> funcSetIssueTitle = (Title) =>
                            {
                                optionsBuilder.SetParameter(InternalParameters.ISSUE_TITLE, Title);
                            };
                            globals.SetIssueTitle = funcSetIssueTitle;

                            Action<string> funcSetIssueDescription = (Description) =>
                            {
                                optionsBuilder.SetParameter(InternalParameters.ISSUE_DESCRIPTION, Description);
                            };
                            globals.SetIssueDescription = funcSetIssueDescription;

                            Action<string> funcSetIssueAssignedTo = (AssignedToUserId) =>
                            {
                                optionsBuilder.SetParameter(InternalParameters.ISSUE_ASSIGNEDTO, AssignedToUserId);
                            };
                            globals.SetIssueAssignedTo = funcSetIssueAssignedTo;

                            Action<string> funcSetIssueOwnedBy = (OwnedByUserId) =>
                            {
                                optionsBuilder.SetParameter(InternalParameters.ISSUE_OWNEDBY, OwnedByUserId);
                            };
                            globals.SetIssueOwnedBy = funcSetIssueOwnedBy;

                            Action<string, object> funcSetParameter = (name, value) =>
                            {
                                setParameter(name, value, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.SetParameter = funcSetParameter;
                            Func<string, object> funcGetParameter = (name) =>
                            {
                                return getParameter(name, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.GetParameter = funcGetParameter;

                            Func<string, IList<ParameterListItem>> funcGetParameterListItems = (code) =>
                            {
                                return getParameterListItems(code, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.GetParameterListItems = funcGetParameterListItems;

                            Action<string, long> funcFilterParameterListById = (code, id) =>
                            {
                                filterParameterListById(code, id, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.FilterParameterListById = funcFilterParameterListById;

                            Action<string, long[]> funcFilterParameterListByIds = (code, ids) =>
                            {
                                filterParameterListByIds(code, ids, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.FilterParameterListByIds = funcFilterParameterListByIds;

                            Action<string, string, object> funcFilterParameterListByFieldValue = (code, field, value) =>
                            {
                                filterParameterListByFieldValue(code, field, value, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.FilterParameterListByFieldValue = funcFilterParameterListByFieldValue;

                            Action<string, string, object[]> funcFilterParameterListByFieldValues = (code, field, values) =>
                            {
                                filterParameterListByFieldValues(code, field, values, optionsBuilder, iterationLifetimeScope);
                            };
                            globals.FilterParameterListByFieldValues = funcFilterParameterListByFieldValues;

                            Func<string, string, object> funcQueryValue = (datasourceName, query) =>
                            {
                                var executeOptions = optionsBuilder.Build();
                                return this.queryValueAsync<object>(datasourceName, query, executeOptions, iterationLifetimeScope, cancellationToken: cancellationToken).Result;
                            };
                            globals.QueryValue = funcQueryValue;

                            Func<string, string, IList<object>> funcQueryList = (datasourceName, query) =>
                            {
                                var executeOptions = optionsBuilder.Build();
                                return this.queryListAsync<object>(datasourceName, query, iterationLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                            };
                            globals.QueryList = funcQueryList;

                            Func<string, string, DataTable> funcQueryTable = (datasourceName, query) =>
                            {
                                var executeOptions = optionsBuilder.Build();
                                return queryTableAsync(datasourceName, query, iterationLifetimeScope, executeOptions, cancellationToken: cancellationToken).Result;
                            };
                            globals.QueryTable = funcQueryTable;

                            Action<string, string> actionExecuteCommand = (datasourceName, command) =>
                            {
                                var executeOptions = optionsBuilder.Build();
                                executeCommandAsync(datasourceName, command, iterationLifetimeScope, executeOptions, cancellationToken: cancellationToken).Wait();
                            };
                            globals.ExecuteCommand = actionExecuteCommand;

                            Action<long, string, object> funcAttachToTestResult = (testResultId, attachmentName, data) =>
                            {
                                attachToTestResult(testResultId, attachmentName, data, iterationLifetimeScope);
                            };
                            globals.AttachToTestResult = funcAttachToTestResult;

                            Action<string> actionLogDebug = new Action<string>((message) =>
                            {
                                logger.Debug(message);
                            });
                            globals.LogDebug = actionLogDebug;
                            Action<string> actionLogInfo = new Action<string>((message) =>
                            {
                                logger.Information(message);
                            });
                            globals.LogInfo = actionLogInfo;
                            Action<string> actionLogWarning = new Action<string>((message) =>
                            {
                                logger.Warning(message);
                            });
                            globals.LogWarning = actionLogWarning;
                            Action<Exception, string> actionLogError = new Action<Exception, string>((exception, message) =>
                            {
                                logger.Error(exception, message);
                            });
                            globals.LogError = actionLogError;

                            //load used namespaces
                            List<string> usings = new List<string>();

                            //attach used methods from scripting manager.
                            string script = scriptingManager.AttachScriptMethodsToControlScript(test.ControlScript, ref usings);

                            ScriptOptions so = ScriptOptions.Default
                                .WithImports(usings)
                                .WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);

                            try
                            {
                                // Each test compiles its own script, even when several tests share
                                // the same text.
                                var controlScript = CSharpScript.Create(script, so, typeof(ExecuteTestScriptGlobals), null);
                                var diagnostics = controlScript.Compile(cancellationToken).Where(msg => msg.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToList();
                                if (diagnostics.Count > 0)
                                {
                                    // Loggen alle Compiler-Fehler
                                    diagnostics.ForEach(error =>
                                    {
                                        this.logger.Error("Script-Error: {Message}", error.GetMessage());
                                    });
                                    //If there are any compiler failures abort the test.
                                    throw new ScriptCompilationException("Cannot execute the ControlScript because there are script errors that need to be fixed.", diagnostics);
                                }
                                else
                                {
                                    // Blocks the parallel worker until the test script finishes;
                                    // the script's own exception is rethrown unwrapped.
                                    controlScript.RunAsync(globals, cancellationToken).GetAwaiter().GetResult();

                                    this.logger.Information("Finished executing test {TestId} within run {RunId}.", test.TestId, run.RunId);
                                }
                            }
                            catch (Exception)
                            {
                                // Logged at information level and rethrown to the per-test
                                // handler, which queues it.
                                this.logger.Information("Finished executing test {TestId} with an exception within run {RunId}.", test.TestId, run.RunId);
                                throw;
                            }
                        }
                        catch (TakeProbeException taex)
                        {
                            // TakeProbeException and any other failure are queued alike; one
                            // test's failure does not stop the remaining tests.
                            exceptions.Enqueue(taex);
                        }
                        catch (Exception ex)
                        {
                            exceptions.Enqueue(ex);
                        }

                        // Checked after the failure is queued; on cancellation the body throws,
                        // Parallel.ForEach stops starting further tests and reports the
                        // OperationCanceledException inside its AggregateException.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                });
                // Per-test failures are raised after the loop, in one AggregateException handled
                // by the catch below.
                if (exceptions.Count > 0)
                {
                    throw new AggregateException(exceptions);
                }
            }
            catch (AggregateException aex)
            {
                // Any cancellation in the set takes precedence: the batch is logged as cancelled
                // and the summaries collected so far are returned without an exception.
                if (aex.InnerExceptions.OfType<OperationCanceledException>().Any())
                {
                    this.logger.Information("Executing tests within run {RunId} was cancelled!", run.RunId);
                }
                else
                {
                    // A single failure is rethrown as itself so the script sees the test's own
                    // exception; several stay aggregated and propagate after logging.
                    if (aex.InnerExceptions.Count == 1)
                    {
                        throw aex.InnerExceptions.First();
                    }
                    else
                    {
                        this.logger.Error(aex, "An error occured while executing tests within run {RunId}!", run.RunId);
                        throw;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                this.logger.Information("Executing tests within run {RunId} was cancelled!", run.RunId);
            }
            catch (Exception aex)
            {
                // Other exceptions, such as an invalid degree rejected by ParallelOptions, are
                // logged and absorbed, and the summaries collected so far are returned.
                this.logger.Error(aex, "An error occured while executing tests within run {RunId}!", run.RunId);
            }
            return Task.FromResult<List<TestResultSummary>>(testResultSummaries.ToList());
        }

        /// <summary>
        /// Replaces every occurrence of the exact, case-sensitive text {{key}} with
        /// value.ToString(); in the interpolated string each doubled brace is one literal brace.
        /// Example: key "region" and value 7 turn "id={{region}}" into "id=7". A null value throws
        /// NullReferenceException, and no dialect formatting is applied, unlike
        /// applyQueryParameters.
        /// </summary>
        private string replacePlaceholder(string body, string key, object value, ILifetimeScope currentLifetimeScope)
        {
            string placeholder = $"{{{{{key}}}}}";
            body = body.Replace(placeholder, value.ToString());
            return body;
        }

        private object getParameter(string name, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            // Reads from the same builder the setters write to.
            return optionsBuilder.GetParameter(name);
        }

        private void setParameter(string name, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameter(name, value);
        }

        private IList<ParameterListItem> getParameterListItems(string code, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            // Synchronous bridge for the script API; blocks on the async lookup.
            return getParameterListItemsAsync(code, optionsBuilder, currentLifetimeScope).Result;
        }

        private void filterParameterListById(string code, long id, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, "__id", id);
        }

        private void filterParameterListByIds(string code, long[] ids, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            // Boxes each long into an object list for the multi-value filter; a null array throws
            // when enumerated.
            var values = new List<object>();
            foreach (var id in ids)
            {
                values.Add(id);
            }
            optionsBuilder.SetParameterListFilterWithValues(code, "__id", values);
        }

        private void filterParameterListByFieldValue(string code, string field, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, field, value);
        }

        private void filterParameterListByFieldValues(string code, string field, object[] values, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            var valuesList = values.ToList();
            optionsBuilder.SetParameterListFilterWithValues(code, field, valuesList);
        }

        /// <summary>
        /// Looks the result up in a fresh context, stores the payload under the attachment name and
        /// saves synchronously; an unknown id throws NotExistsException to the script.
        /// </summary>
        private void attachToTestResult(long testResultId, string attachmentName, object data, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var testResult = domainContext.TestResults.FirstOrDefault(tr => tr.TestResultId.Equals(testResultId));
                if (testResult == null)
                {
                    throw new NotExistsException($"A testresult with the ID {testResultId} doesn't exist!");
                }
                testResult.SetPayloadAttachment(attachmentName, data);
                domainContext.SaveChanges();
            }
        }

        private async Task<TestResult> executeTestOfSuiteAsync(Test test, Run run, int executionSequence, Guid notificationScopeId, ExecutionOptions options, IWorkspace workspace, ILifetimeScope currentLifetimeScope, CancellationToken cancellationToken)
        {
            // Creates a Running TestResult, sends TestExecutionStarted with its id, checks
            // licensing, then takes the test's active, non-deleted probes one at a time, storing a
            // success or error value for each, and evaluates the result. Probe failures are
            // rethrown after the loop, so evaluation is skipped and the result is marked
            // Exception; licensing failures mark it Exception without rethrowing; cancellation
            // marks it Canceled without rethrowing. The scope is begun from the engine root, not
            // from currentLifetimeScope.
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                TestResult testResult = null;
                try
                {
                    //Create new TestResult
                    testResult = await createTestResultAsync(run.RunId, test.TestId, executionSequence, options.Comment, options.Parameters, TestResultStatusEnum.Running, innerLifetimeScope);

                    //Send
                    TestExecutionStarted startMessage = new TestExecutionStarted()
                    {
                        TestId = test.TestId,
                        RunId = run.RunId,
                        TestResultId = testResult.TestResultId
                    };
                    messenger.Send(startMessage);

                    // Licensing is checked after the TestResult exists, so an unlicensed test
                    // still leaves a result, later marked Exception with the licence message.
                    if (!licensingContext.IsLicensed)
                    {
                        throw new NotLicensedException(NotLicensedScopeType.Datasource);
                    }
                    // check the method-license when the method is the CSharp-Method:
                    if (test.MethodId.Equals(new Guid("83760781-ba96-48c5-b4e6-9c2eb58eec34")) &&
                        !licensingContext.IsFeatureAvailable(Feature.CSharpConsole))
                    {
                        throw new NotLicensedException(NotLicensedScopeType.Method, Feature.CSharpConsole);
                    }

                    //Takes the probes.
                    var probes = await domainContext.Probes
                                    .Where(p => p.TestId.Equals(test.TestId) && p.IsActive && !p.IsDeleted)
                                    .ToListAsync(cancellationToken);
                    int probesCount = probes.Count;
                    logger.Debug("Taking {probesCount} probes for test {TestId} and test-result {TestResultId}.", probesCount, test.TestId, testResult.TestResultId);
                    try
                    {

                        var exceptions = new ConcurrentQueue<Exception>();
                        // Degree 1 makes the loop sequential, and with the token in
                        // ParallelOptions a cancelled token makes Parallel.ForEach throw
                        // OperationCanceledException directly instead of inside an
                        // AggregateException.
                        Parallel.ForEach(probes, new ParallelOptions()
                        {
                            MaxDegreeOfParallelism = 1,
                            CancellationToken = cancellationToken
                        },
                        probe =>
                        {
                            string query = null;
                            try
                            {
                                // Blocking .Result wraps the probe's exception in an
                                // AggregateException, which the catch below unwraps when it holds
                                // a single TakeProbeException. query is captured before saving, so
                                // a failed save is recorded with the query text.
                                var result = this.takeProbeAsyncV3(probe, run, options, workspace, innerLifetimeScope, cancellationToken: cancellationToken).Result as TakeProbeTransientResult;
                                query = result.Query;
                                var dbProbeValue = saveSuccessfulTakeProbeResultAsync(result, probe, testResult, innerLifetimeScope).Result;
                            }
                            catch (TakeProbeException taex)
                            {
                                // The error record takes the query carried by the exception.
                                var dbProbeValue = saveErroneousTakeProbeResultAsync(taex, probe, testResult, taex.Query, innerLifetimeScope).Result;
                                this.logger.Error(taex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                exceptions.Enqueue(taex);
                            }
                            catch (AggregateException aex)
                            {
                                // A lone TakeProbeException is unwrapped so its durations and
                                // query are recorded; other aggregates are stored as they are.
                                if (aex.InnerExceptions.Count == 1 && aex.InnerException is TakeProbeException)
                                {
                                    var taex = (TakeProbeException)aex.InnerException;
                                    var dbProbeValue = saveErroneousTakeProbeResultAsync(taex, probe, testResult, taex.Query, innerLifetimeScope).Result;
                                    this.logger.Error(taex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                    exceptions.Enqueue(taex);
                                }
                                else
                                {
                                    // query is still null when taking the probe failed, and holds
                                    // the text when only the save failed afterwards.
                                    var dbProbeValue = saveErroneousTakeProbeResultAsync(aex, probe, testResult, query, innerLifetimeScope).Result;
                                    this.logger.Error(aex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                    exceptions.Enqueue(aex);
                                }
                            }
                            catch (Exception ex)
                            {
                                var dbProbeValue = saveErroneousTakeProbeResultAsync(ex, probe, testResult, query, innerLifetimeScope).Result;
                                this.logger.Error(ex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                exceptions.Enqueue(ex);
                            }
                            //Sanity check.
                            cancellationToken.ThrowIfCancellationRequested();
                        });
                        // Failures are raised after the loop, so later probes are still taken
                        // after an earlier one fails.
                        if (exceptions.Count > 0)
                        {
                            throw new AggregateException(exceptions);
                        }
                        logger.Debug("Finished taking {probesCount} probes for test {TestId} and test-result {TestResultId}.", probesCount, test.TestId, testResult.TestResultId);
                    }
                    catch (AggregateException aex)
                    {
                        logger.Warning("Finished taking {probesCount} probes for test {TestId} and test-result {TestResultId} with an exception.", probesCount, test.TestId, testResult.TestResultId);
                        // Cancellation takes precedence over other failures; a single failure is
                        // rethrown as itself, several as the aggregate.
                        if (aex.InnerExceptions.OfType<OperationCanceledException>().Any())
                        {
                            throw aex.InnerExceptions.OfType<OperationCanceledException>().First();
                        }
                        else if (aex.InnerExceptions.Count == 1)
                        {
                            throw aex.InnerExceptions.First();
                        }
                        throw;
                    }
                    catch (Exception)
                    {
                        // Reached, for example, by the OperationCanceledException that
                        // Parallel.ForEach throws for a cancelled token; it is logged and passed
                        // on to the Canceled handler below.
                        logger.Warning("Finished taking {probesCount} probes for test {TestId} and test-result {TestResultId} with an exception.", probesCount, test.TestId, testResult.TestResultId);
                        throw;
                    }
                    // Reached only when no probe failed, including a test with no active probes.
                    await evaluateAndSaveTestResultAsync(testResult, run, options, cancellationToken);
                    // Re-read without tracking so the caller gets the state saved by evaluation.
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (NotLicensedException lex)
                {
                    // The tracked entity is fetched again because createTestResultAsync saved it
                    // through a context that is already disposed.
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Exception;
                    testResult.Exception = lex.Message;
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (OperationCanceledException ocex)
                {
                    // The Canceled status is saved and the result returned normally; the caller's
                    // own token check then raises the cancellation.
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Canceled;
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (Exception ex)
                {
                    // ex.Message becomes the stored exception text, and the status is saved before
                    // the exception is rethrown to the script delegate.
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Exception;
                    testResult.Exception = ex.Message ?? ex.ToString();
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    throw;
                }
                return testResult;
            }
        }

        /// <summary>
        /// Apply query parameters {{message:1001}}
        /// </summary>
        /// <param name="queryParameterName"></param>
        /// <returns></returns>
        private string applyQueryParameters(string query, DialectType dialect, Dictionary<string, object> parameters, ILifetimeScope currentLifetimeScope)
        {
            // Repeatedly finds the first {{...}} placeholder, computes its replacement, splices it
            // in and searches again from the start, so replacement text containing braces is
            // scanned as well. The first token inside a placeholder is the parameter name, the
            // second a default optionally followed by " as TYPE(culture)". A supplied parameter
            // with that name wins over the default; with neither the query is refused. Any failure
            // is wrapped in one Exception with the original as InnerException.
            try
            {
                // The code provider is chosen by the datasource dialect and does the
                // dialect-specific formatting of strings, dates and object names; it is resolved
                // even when the query holds no placeholder.
                var codeProvider = currentLifetimeScope.ResolveKeyed<ICodeProvider>(dialect);
                // Matches {{, then characters other than }, then }}, so a placeholder cannot
                // contain a closing brace.
                Regex regex = new Regex(@"{{\s*([^}]+)\s*}}", RegexOptions.Compiled);
                var match = regex.Match(query);
                while (match.Success)
                {

                    // Group 0 is the whole placeholder; trimming happens before the braces are
                    // removed, so spaces just inside them remain and are trimmed from the name
                    // below.
                    var matchSplit = match.Groups[0].Value.Trim().Replace("{{", "").Replace("}}", "");
                    //matches "," or ":" but ingores text in quotes
                    var matchParam = (from Match m in Regex.Matches(matchSplit, @"([^:]*""[^""]+""[^:]*)|\w+") select m.Value).ToArray();
                    // Tokens are either a colon-free run containing a double-quoted part or a
                    // plain word. Example: day:"01/31/2020" as DATE gives [day, "01/31/2020" as
                    // DATE], but day:2020-01-31 as DATE gives [day, 2020, 01, 31, as, DATE], so
                    // the default is just 2020; typed defaults with non-word characters need
                    // quotes.
                    string paramName = matchParam[0].Trim();
                    string value = String.Empty;
                    // The name lookup ignores case, so {{Region}} finds a parameter set as REGION;
                    // null parameters count as none supplied.
                    string paramfromParameters = parameters == null ? null : parameters.Keys.FirstOrDefault(key => key.ToUpper().Equals(paramName.ToUpper()));
                    if (paramfromParameters != null)
                    {
                        // parameterwert aus Parameters-Dictionary ermitteln  
                        var pValue = parameters[paramfromParameters];
                        // Supplied strings go through the code provider unless a type says
                        // otherwise; the option text is lower-cased before splitting, so the
                        // culture in parentheses is lower-case too.
                        if (pValue is string)
                        {
                            // With a supplied value, the second token matters only for its " as
                            // TYPE" part; the default written before it is ignored.
                            if (matchParam.Length >= 2)
                            {
                                var opt = matchParam[1];
                                //has data-type
                                if (opt.ToLower().Contains(" as "))
                                {
                                    var oparts = opt.ToLower().Split(new[] { " as " }, StringSplitOptions.None);
                                    var datatype = oparts[1];
                                    string format = string.Empty;
                                    if (datatype.Contains("("))
                                    {
                                        // Example: " as date(de-de)" yields format de-de and type
                                        // DATE; the format is used as the culture name for parsing
                                        // and defaults to en-US.
                                        format = datatype.Substring(datatype.IndexOf("(") + 1).Replace(")", "");
                                        datatype = datatype.Substring(0, datatype.IndexOf("(")).ToUpper();
                                    }
                                    else
                                    {
                                        datatype = datatype.ToUpper();
                                    }
                                    // PLAINTEXT inserts the raw string; DATE and DATETIME parse it
                                    // with the culture and let the provider format it; STRING and
                                    // OBJECTNAME use the provider's string or object-name
                                    // formatting; any other type throws NotImplementedException.
                                    switch (datatype)
                                    {
                                        case "PLAINTEXT":
                                            value = pValue.ToString();
                                            break;
                                        case "DATE":
                                            value = codeProvider.FormatDate(DateTime.Parse(pValue.ToString(), CultureInfo.GetCultureInfo(String.IsNullOrEmpty(format) ? "en-US" : format)));
                                            break;
                                        case "DATETIME":
                                            value = codeProvider.FormatDateTime(DateTime.Parse(pValue.ToString(), CultureInfo.GetCultureInfo(String.IsNullOrEmpty(format) ? "en-US" : format)));
                                            break;
                                        case "STRING":
                                            value = codeProvider.FormatString(pValue.ToString());
                                            break;
                                        case "OBJECTNAME":
                                            value = codeProvider.FormatObjectName(pValue.ToString());
                                            break;
                                        default:
                                            throw new NotImplementedException($"The datatype '{datatype}' is not implemented yet!");
                                    }
                                }
                                else
                                {
                                    // A second token without " as " still formats the supplied
                                    // value as a string.
                                    value = codeProvider.FormatString(pValue.ToString());
                                }
                            }
                            else
                            {
                                // Zahlen im String-Format werden unterstützt 17.05.2021
                                value = codeProvider.FormatString(pValue.ToString());
                            }

                        }
                        else if (pValue.IsNumber())
                        {
                            // Numbers accepted by IsNumber are inserted via ToString, which
                            // follows the current culture, so a decimal 1.5 becomes 1,5 under a
                            // culture with a comma separator.
                            value = pValue.ToString();
                        }
                        else if (pValue is DateTime)
                        {
                            // DateTime values use the provider's date-time formatting regardless
                            // of any type written in the placeholder.
                            value = codeProvider.FormatDateTime((DateTime)pValue);
                        }
                        else
                        {
                            // Values that are neither strings, numbers per IsNumber nor DateTime
                            // throw here, and the error is wrapped below.
                            throw new NotImplementedException();
                        }
                    }
                    else if (matchParam.Length >= 2)
                    {
                        // parameterwert aus Query-Default holen
                        value = matchParam[1];
                        // The default is used as written unless an " as " type follows; both the
                        // check and the split ignore case, and both need the surrounding spaces.
                        if (value.ToLower().Contains(" as "))
                        {
                            var oparts = Regex.Split(value, " as ", RegexOptions.IgnoreCase);
                            value = oparts[0].Trim();
                            var datatype = oparts[1];
                            string format = string.Empty;
                            if (datatype.Contains("("))
                            {
                                format = datatype.Substring(datatype.IndexOf("(") + 1).Replace(")", "");
                                datatype = datatype.Substring(0, datatype.IndexOf("(")).ToUpper();
                            }
                            else
                            {
                                datatype = datatype.ToUpper();
                            }

                            string count = string.Empty;
                            CultureInfo culture = null;
                            switch (datatype)
                            {
                                // Each typed default first loses one leading and one trailing
                                // double quote; PLAINTEXT then inserts it raw. Example:
                                // {{day:"01/31/2020" as DATE}} parses 01/31/2020 with en-US and
                                // hands the DateTime to FormatDate.
                                case "PLAINTEXT":
                                    if (value.StartsWith("\""))
                                    {
                                        value = value.Substring(1);
                                    }
                                    if (value.EndsWith("\""))
                                    {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    break;
                                case "DATE":
                                    if (value.StartsWith("\""))
                                    {
                                        value = value.Substring(1);
                                    }
                                    if (value.EndsWith("\""))
                                    {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    // A culture in parentheses replaces en-US; for example
                                    // DATE(de-DE) lets the default be written as 31.01.2020.
                                    culture = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(format) ? "en-US" : format);
                                    var date = DateTime.Parse(value, culture);
                                    value = codeProvider.FormatDate(date);
                                    break;
                                case "DATETIME":
                                    if (value.StartsWith("\""))
                                    {
                                        value = value.Substring(1);
                                    }
                                    if (value.EndsWith("\""))
                                    {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    culture = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(format) ? "en-US" : format);
                                    var dateTime = DateTime.Parse(value, culture);
                                    value = codeProvider.FormatDateTime(dateTime);
                                    break;
                                case "STRING":
                                    if (value.StartsWith("\""))
                                    {
                                        value = value.Substring(1);
                                    }
                                    if (value.EndsWith("\""))
                                    {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    value = codeProvider.FormatString(value);
                                    break;
                                case "OBJECTNAME":
                                    if (value.StartsWith("\""))
                                    {
                                        value = value.Substring(1);
                                    }
                                    if (value.EndsWith("\""))
                                    {
                                        value = value.Substring(0, value.Length - 1);
                                    }
                                    value = codeProvider.FormatObjectName(value);
                                    break;
                                default:
                                    throw new NotImplementedException($"The datatype '{datatype}' is not implemented yet!");
                            }
                        }

                    }
                    else
                    {
                        // With no supplied value and no default the query is refused; the message
                        // shows the default syntax for this parameter name.
                        throw new Exception($"Parameter '{paramName}': You either need to pass a parameter-value from the control-script or to define a default parameter-value using the syntax 'WHERE MyColumn={{{{{paramName}:2009}}}}' within the query!");
                    }
                    // The match is replaced by its position rather than by its text, so only this
                    // occurrence changes; identical placeholders later in the query are handled on
                    // later passes.
                    query = query.Substring(0, match.Index) + value + query.Substring(match.Index + match.Length);
                    match = regex.Match(query);
                }
                return query;
            }
            catch (Exception ex)
            {
                throw new Exception($"An error occured while applying query parameters!", ex);
            }
        }


        /// <summary>
        /// Creates a Running TestResult, takes the test's active, non-deleted probes one at a time
        /// with a stored value per probe, then evaluates and saves the result and returns an
        /// untracked copy. Unlike executeTestOfSuiteAsync, probe failures other than cancellation
        /// are absorbed, so the test is still evaluated over the stored error values. A
        /// NotLicensedException marks the result Exception and returns it, cancellation marks it
        /// Canceled and returns it, and other failures mark it Exception and rethrow.
        /// </summary>
        private async Task<TestResult> executeTestAsync(Test test, Run run, int executionSequence, Guid notificationScopeId, ExecutionOptions options, IWorkspace workspace, ILifetimeScope currentLifetimeScope, CancellationToken cancellationToken)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                TestResult testResult = null;
                try
                {

                    //Create new TestResult
                    testResult = await createTestResultAsync(run.RunId, test.TestId, executionSequence, options.Comment, options.Parameters, TestResultStatusEnum.Running, innerLifetimeScope);

                    //Takes the probes.
                    var probes = await domainContext.Probes
                        .AsNoTracking()
                        .Where(p => p.TestId.Equals(test.TestId) && p.IsActive && !p.IsDeleted)
                        .ToListAsync();
                    int probesCount = probes.Count;
                    logger.Debug("Taking {probesCount} probes for test {TestId} and test-result {TestResultId}.", probesCount, test.TestId, testResult.TestResultId);
                    try
                    {
                        // Cancellation before the first probe skips probe taking entirely and,
                        // through the handlers below, leads to the Canceled status.
                        cancellationToken.ThrowIfCancellationRequested();
                        var exceptions = new ConcurrentQueue<Exception>();
                        // No token in ParallelOptions here: cancellation is seen through the
                        // body's own check, which Parallel.ForEach reports inside an
                        // AggregateException.
                        Parallel.ForEach(probes, new ParallelOptions()
                        {
                            MaxDegreeOfParallelism = 1
                        },
                        probe =>
                        {
                            string query = null;
                            try
                            {
                                var result = this.takeProbeAsyncV3(probe, run, options, workspace, innerLifetimeScope, cancellationToken: cancellationToken).Result as TakeProbeTransientResult;
                                query = result.Query;
                                var dbProbeValue = saveSuccessfulTakeProbeResultAsync(result, probe, testResult, innerLifetimeScope).Result;
                            }
                            catch (TakeProbeException taex)
                            {
                                var dbProbeValue = saveErroneousTakeProbeResultAsync(taex, probe, testResult, taex.Query, innerLifetimeScope).Result;
                                this.logger.Error(taex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                exceptions.Enqueue(taex);
                            }
                            catch (AggregateException aex)
                            {
                                if (aex.InnerExceptions.Count == 1 && aex.InnerException is TakeProbeException)
                                {
                                    var taex = (TakeProbeException)aex.InnerException;
                                    var dbProbeValue = saveErroneousTakeProbeResultAsync(taex, probe, testResult, taex.Query, innerLifetimeScope).Result;
                                    this.logger.Error(taex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                    exceptions.Enqueue(taex);
                                }
                                else
                                {
                                    var dbProbeValue = saveErroneousTakeProbeResultAsync(aex, probe, testResult, query, innerLifetimeScope).Result;
                                    this.logger.Error(aex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                    exceptions.Enqueue(aex);
                                }
                            }
                            catch (Exception ex)
                            {
                                var dbProbeValue = saveErroneousTakeProbeResultAsync(ex, probe, testResult, query, innerLifetimeScope).Result;
                                this.logger.Error(ex, "An error occured while getting the probe {ProbeId}!", probe.ProbeId);
                                exceptions.Enqueue(ex);
                            }
                            //Sanity check.
                            cancellationToken.ThrowIfCancellationRequested();
                        });
                        if (exceptions.Count > 0)
                        {
                            throw new AggregateException(exceptions);
                        }
                    }
                    catch (AggregateException aex)
                    {
                        // Only cancellation is rethrown; other collected probe failures end here
                        // and evaluation runs below.
                        if (aex.InnerExceptions.OfType<OperationCanceledException>().Any())
                        {
                            throw aex.InnerExceptions.OfType<OperationCanceledException>().First();
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    // Evaluation sees both the success and the error probe values stored for this
                    // result.
                    await evaluateAndSaveTestResultAsync(testResult, run, options, cancellationToken);
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (NotLicensedException lex)
                {
                    // Re-fetched as a tracked entity because the one created earlier belongs to a
                    // disposed context.
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Exception;
                    testResult.Exception = lex.Message;
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (OperationCanceledException ocex)
                {
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Canceled;
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                }
                catch (Exception ex)
                {
                    testResult = domainContext.TestResults.First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    testResult.StatusId = (int)TestResultStatusEnum.Exception;
                    testResult.Exception = ex.Message ?? ex.ToString();
                    domainContext.SaveChanges();
                    testResult = domainContext.TestResults.AsNoTracking().First(tr => tr.TestResultId.Equals(testResult.TestResultId));
                    // The Exception status is saved before rethrowing; the ExecuteAsync delegate
                    // then logs and absorbs the failure.
                    throw;
                }
                return testResult;
            }
        }

        /// <summary>
        /// Takes one probe: STATIC builds its value from stored fields, DYNAMIC runs through the
        /// datasource's query engine; the type comparison ignores case, and any other type returns
        /// null. When a run is given, a ProbeTaken message reports the probe and, for dynamic
        /// probes, its datasource.
        /// </summary>
        private async Task<TakeProbeResult> takeProbeAsyncV3(Probe probe, Run run, ExecutionOptions options, IWorkspace workspace, ILifetimeScope currentLifetimeScope, int? maxRows = null, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                TakeProbeResult takeProbeResult = null;
                Datasource datasource = null;
                //Take result...
                if (probe.Type.ToUpper() == "STATIC")
                {
                    var staticProbe = await testService.GetStaticProbeByIdAsync(probe.ProbeId);
                    takeProbeResult = await buildStaticProbeResultAsync(staticProbe);
                }
                else if (probe.Type.ToUpper() == "DYNAMIC")
                {
                    var dynamicProbe = await testService.GetDynamicProbeByIdAsync(probe.ProbeId, false);
                    datasource = await datasourceService.GetDatasourceByIdAsync(dynamicProbe.Item2.DatasourceId, true);
                    takeProbeResult = await takeDynamicProbeAsyncV3(datasource, dynamicProbe, options, workspace, innerLifetimeScope, maxRows, mode, permanentStorageUri, cancellationToken);
                }
                // Previews from TakeProbeV3Async pass no run and therefore send no message.
                if (run != null)
                {
                    ProbeTaken takenMessage = new ProbeTaken()
                    {
                        ProbeId = probe.ProbeId,
                        ProbeType = probe.Type.ToUpper(),
                        DatasourceId = datasource?.DatasourceId,
                        DatasourceType = datasource?.Type,
                        RunId = run.RunId,
                        RunType = (RunTypeEnum)run.RunTypeId
                    };
                    messenger.Send(takenMessage);
                }

                return takeProbeResult;
            }
        }

        /// <summary>
        /// Checks the datasource licence, picks the engine for the datasource and query, and lets
        /// it take the probe with the given row cap, mode and storage URI. Item1 is the probe row;
        /// Item2 holds the query and the datasource id.
        /// </summary>
        private async Task<TakeProbeResult> takeDynamicProbeAsyncV3(Datasource datasource, Tuple<Probe, DynamicProbe> dynamicProbe, ExecutionOptions options, IWorkspace workspace, ILifetimeScope currentLifetimeScope, int? maxRows = null, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                datasourceService.CheckDatasourceLicense(datasource.Type, true);
                var queryEngineFactory = innerLifetimeScope.Resolve<IQueryEngineFactory>();
                var queryEngine = queryEngineFactory.Get(datasource, dynamicProbe.Item2.Query);
                return await queryEngine.TakeProbeAsync(datasource, dynamicProbe.Item1, dynamicProbe.Item2, options, workspace, mode, permanentStorageUri, maxRows, cancellationToken);
            }
        }

        /// <summary>
        /// Inserts a run with the looked-up type and scope rows and the UTC start time and returns
        /// it after saving, so callers can read its RunId. A missing type or scope row leaves that
        /// navigation null.
        /// </summary>
        private async Task<Run> createRunAsync(RunTypeEnum runType, RunScopeEnum runScope, int? runScopeIdentifier, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var rtEntity = domainContext.RunTypes.FirstOrDefault(rt => rt.RunTypeId.Equals((int)runType));
                var rsEntity = domainContext.RunScopes.FirstOrDefault(rs => rs.RunScopeId.Equals((int)runScope));
                var run = new Run()
                {
                    RunType = rtEntity,
                    RunScope = rsEntity,
                    RunScopeIdentifier = runScopeIdentifier,
                    StartedAt = DateTime.UtcNow
                };
                domainContext.Runs.Add(run);
                await domainContext.SaveChangesAsync();
                return run;
            }
        }

        /// <summary>
        /// Stamps FinishedAt in UTC on the stored run; it is called from finally blocks, so it also
        /// runs after failures. An unknown id throws NotExistsException.
        /// </summary>
        private async Task<Run> finishRunAsync(long runId, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var run = domainContext.Runs.FirstOrDefault(r => r.RunId.Equals(runId));
                if (run == null)
                {
                    throw new NotExistsException($"A run with the ID {runId} doesn't exists!");
                }
                run.FinishedAt = DateTime.UtcNow;
                await domainContext.SaveChangesAsync();
                return run;
            }
        }

        /// <summary>
        /// Reads the run with its TestResults through a fresh context, so results saved by other
        /// contexts during the script are included.
        /// </summary>
        private async Task<Run> reloadRunAsync(long runId, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var run = await domainContext.Runs.Include(r => r.TestResults).FirstOrDefaultAsync(r => r.RunId.Equals(runId));
                if (run == null)
                {
                    throw new NotExistsException($"A run with the ID {runId} doesn't exists!");
                }
                return run;
            }
        }

        /// <summary>
        /// Inserts a TestResult with the given status, sequence and comment, plus one
        /// parameter-value row per parameter. Encrypted instance parameter names are compared
        /// without regard to case and their values masked. 16-, 32- and 64-bit integers go to
        /// ValueInteger; decimal, float and double to ValueNumeric; bool and string to their
        /// columns; other types such as DateTime produce a row with only a name. Example: {Limit:
        /// 5, Key: "x"} with Key encrypted stores ValueInteger 5 and the mask.
        /// </summary>
        private async Task<TestResult> createTestResultAsync(long runId, int testId, int executionSequence, string comment, Dictionary<string, object> parameterValues, TestResultStatusEnum status, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                // The status comes from the cached rows, so a missing row makes the initializer
                // below throw.
                var trStatus = testResultStatus.FirstOrDefault(tr => tr.TestResultStatusId.Equals((int)status));
                //Get the Encrypted InstanceParameter:
                List<string> EncryptedInstanceParameterNames = await domainContext.InstanceParameters
                                  .Where(ip => ip.IsEncrypted)
                                  .Select(ip => ip.Name.ToUpper())
                                  .ToListAsync();
                var testResult = new TestResult()
                {
                    TestId = testId,
                    RunId = runId,
                    CreatedAt = DateTime.UtcNow,
                    StatusId = trStatus.TestResultStatusId,
                    ExecutionSequence = executionSequence,
                    Comment = comment
                };
                if (parameterValues != null)
                {
                    foreach (var name in parameterValues.Keys)
                    {
                        var value = parameterValues[name];
                        var tr = new TestResultParameterValue()
                        {
                            TestResult = testResult,
                            Name = name
                        };
                        //export Values from encrypted fields are hidden:
                        if (EncryptedInstanceParameterNames.Contains(name.ToUpper()))
                        {
                            tr.ValueString = "**** ENCRYPTED ****";
                        }
                        else if (value is Int16 || value is Int32 || value is Int64)
                        {
                            tr.ValueInteger = Convert.ToInt64(value);
                        }
                        else if (value is decimal || value is float || value is double)
                        {
                            tr.ValueNumeric = Convert.ToDecimal(value);
                        }
                        else if (value is Boolean)
                        {
                            tr.ValueBoolean = Convert.ToBoolean(value);
                        }
                        else if (value is String)
                        {
                            tr.ValueString = value.ToString();
                        }
                        testResult.ParameterValues.Add(tr);
                    }
                }
                domainContext.TestResults.Add(testResult);
                await domainContext.SaveChangesAsync();
                return testResult;
            }
        }

        /// <summary>
        /// Picks the first set value in the order boolean, numeric, non-blank string, date-time; a
        /// whitespace-only string counts as unset, and when nothing is set the value stays null and
        /// is later saved as NULL. TotalDuration is zero because nothing is queried.
        /// </summary>
        private Task<TakeProbeTransientResult> buildStaticProbeResultAsync(Tuple<Probe, StaticProbe> staticProbe)
        {
            var takeProbeResult = new TakeProbeTransientResult()
            {
                TotalDuration = 0
            };
            //Convert StatictValue.
            if (staticProbe.Item2.ValueBoolean != null)
            {
                takeProbeResult.TransientProbeValue = staticProbe.Item2.ValueBoolean.Value;
            }
            else if (staticProbe.Item2.ValueNumeric != null)
            {
                takeProbeResult.TransientProbeValue = staticProbe.Item2.ValueNumeric.Value;
            }
            else if (!string.IsNullOrWhiteSpace(staticProbe.Item2.ValueString))
            {
                takeProbeResult.TransientProbeValue = staticProbe.Item2.ValueString;
            }
            else if (staticProbe.Item2.ValueDateTime != null)
            {
                takeProbeResult.TransientProbeValue = staticProbe.Item2.ValueDateTime.Value;
            }
            return Task.FromResult(takeProbeResult);
        }

        /// <summary>
        /// Stores a successful probe value with the take's durations. Booleans, strings, numeric
        /// types and DateTime fill their typed column and a ToString text; integer and floating
        /// types all go to ValueNumeric as decimal; a DataTable is serialized into ValueJson with
        /// no formatted text; null or DBNull becomes the text NULL; any other type throws
        /// NotSupportedException.
        /// </summary>
        private async Task<ProbeValue> saveSuccessfulTakeProbeResultAsync(TakeProbeTransientResult takeProbeResult, Probe probe, TestResult testResult, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                //1. Save probe values.
                var probeValueStatus = domainContext.ProbeValueStatus.FirstOrDefault(pvs => pvs.ProbeValueStatusId.Equals((int)ProbeValueStatusEnum.Success));
                var probeValue = new ProbeValue()
                {
                    TestResultId = testResult.TestResultId,
                    ProbeId = probe.ProbeId,
                    Query = takeProbeResult.Query,
                    StatusId = probeValueStatus.ProbeValueStatusId,
                    Exception = null,
                    Duration = takeProbeResult.TotalDuration,
                    ReadDuration = takeProbeResult.ReadDuration,
                    CacheDuration = takeProbeResult.CacheDuration,
                    ConvertDuration = takeProbeResult.ConvertDuration,
                    OtherDuration = takeProbeResult.OtherDuration,
                    CreatedAt = DateTime.UtcNow
                };
                try
                {
                    if (takeProbeResult.TransientProbeValue == null || takeProbeResult.TransientProbeValue == DBNull.Value)
                    {
                        //Nothing...
                        probeValue.ValueFormatted = "NULL";
                    }
                    else if (takeProbeResult.TransientProbeValue is Boolean)
                    {
                        probeValue.ValueBoolean = (bool)takeProbeResult.TransientProbeValue;
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is string)
                    {
                        probeValue.ValueString = takeProbeResult.TransientProbeValue.ToString();
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Int16)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((Int16)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Int32)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((Int32)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Int64)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((Int64)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is UInt16)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((UInt16)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is UInt32)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((UInt32)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is UInt64)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((UInt64)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Decimal)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((Decimal)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Double)
                    {
                        // Convert.ToDecimal throws OverflowException for NaN, infinities or
                        // magnitudes beyond decimal; the catch below logs and rethrows it, and the
                        // probe loop then stores the probe as an error.
                        probeValue.ValueNumeric = Convert.ToDecimal((Double)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is Single)
                    {
                        probeValue.ValueNumeric = Convert.ToDecimal((Single)takeProbeResult.TransientProbeValue);
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is DateTime)
                    {
                        probeValue.ValueDateTime = (DateTime)takeProbeResult.TransientProbeValue;
                        probeValue.ValueFormatted = takeProbeResult.TransientProbeValue.ToString();
                    }
                    else if (takeProbeResult.TransientProbeValue is DataTable)
                    {
                        var dataTable = (takeProbeResult.TransientProbeValue as DataTable);
                        var dataTableJson = dataTable.ToJson();
                        // NullValueHandling.Ignore drops null properties from the JSON;
                        // purgeProbeValues clears ValueJson again once the result is evaluated.
                        probeValue.ValueJson = JsonConvert.SerializeObject(dataTableJson, Formatting.Indented, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                    }
                    else
                    {
                        logger.Error("The Type '{FullName}' is not supported as a probe-value!", takeProbeResult.TransientProbeValue.GetType().FullName);
                        throw new NotSupportedException($"The Type '{takeProbeResult.TransientProbeValue.GetType().FullName}' is not supported as a probe-value!");
                    }
                }
                catch (NotSupportedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The type name is taken from the value, which is not null here because null
                    // was handled first.
                    logger.Error(ex, "Couldn't convert the probe-value of type '{Name}' because an exception occured!", takeProbeResult.TransientProbeValue.GetType().Name);
                    throw;
                }
                // Savechanges to test if the conversion of the TransientProbeValue is successful
                try
                {
                    domainContext.ProbeValues.Add(probeValue);
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Couldn't save the probeValue!");
                    throw;
                }
                return probeValue;
            }
        }

        /// <summary>
        /// Stores a failed probe value whose Exception text is a message chain joined with " -&gt;
        /// ". A TakeProbeException, possibly inside a wrapper, supplies its durations and starts
        /// the chain at its inner exception when it has one; a one-element AggregateException
        /// starts at its element; anything else starts at itself. Example: an error A wrapping B
        /// gives "A -&gt; B", while a TakeProbeException wrapping a timeout records only the
        /// timeout's chain.
        /// </summary>
        private async Task<ProbeValue> saveErroneousTakeProbeResultAsync(Exception exception, Probe probe, TestResult testResult, string query, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                var probeValueStatus = domainContext.ProbeValueStatus.FirstOrDefault(pvs => pvs.ProbeValueStatusId.Equals((int)ProbeValueStatusEnum.Exception));
                //save if possible the output of the inner exception
                var errorEx = exception;
                // Unwraps one level so a TakeProbeException inside a wrapper is recognised; for
                // other types the unwrapped value only feeds the TakeProbeException check below.
                if (!(errorEx is TakeProbeException) && errorEx.InnerException != null)
                {
                    errorEx = errorEx.InnerException;
                }
                Exception innerException = null;
                double totalDuration = 0;
                double readDuration = 0;
                double cacheDuration = 0;
                double convertDuration = 0;
                double otherDuration = 0;
                if (errorEx != null && errorEx is TakeProbeException)
                {
                    if (errorEx.InnerException != null)
                    {
                        innerException = errorEx.InnerException;
                    }
                    else
                    {
                        innerException = errorEx;
                    }
                    totalDuration = ((TakeProbeException)errorEx).TotalDuration;
                    readDuration = ((TakeProbeException)errorEx).ReadDuration;
                    cacheDuration = ((TakeProbeException)errorEx).CacheDuration;
                    convertDuration = ((TakeProbeException)errorEx).ConvertDuration;
                    otherDuration = ((TakeProbeException)errorEx).OtherDuration;
                }
                else if (exception is AggregateException && ((AggregateException)exception).InnerExceptions.Count == 1)
                {
                    var aggregateException = ((AggregateException)exception);
                    innerException = aggregateException.InnerExceptions.First();
                }
                else
                {
                    innerException = exception;
                }
                List<string> errorMessages = new List<string>();
                Exception ex = innerException;
                while (ex != null)
                {
                    errorMessages.Add(ex.Message);
                    ex = ex.InnerException;
                }
                string errorMessage = string.Join(" -> ", errorMessages);
                var probeValue = new ProbeValue()
                {
                    TestResultId = testResult.TestResultId,
                    ProbeId = probe.ProbeId,
                    Query = query,
                    StatusId = probeValueStatus.ProbeValueStatusId,
                    Exception = errorMessage,
                    Duration = totalDuration,
                    ReadDuration = readDuration,
                    CacheDuration = cacheDuration,
                    ConvertDuration = convertDuration,
                    OtherDuration = otherDuration,
                    CreatedAt = DateTime.UtcNow
                };
                domainContext.ProbeValues.Add(probeValue);
                await domainContext.SaveChangesAsync();
                return probeValue;
            }
        }


        /// <summary>
        /// Returns the body of the snippet with this code, resolved through ISnippetManager in a
        /// short-lived scope.
        /// </summary>
        private async Task<string> getSnippetAsync(string code, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var snippetManager = innerLifetimeScope.Resolve<ISnippetManager>();
                var snippet = await snippetManager.GetSnippetByCodeAsync(code, true);
                return snippet.Body;
            }
        }

        /// <summary>
        /// Builds the current options to find the filter registered for this code, at most one,
        /// then loads the list by code and its items filtered by it; with no filter an empty filter
        /// list is passed.
        /// </summary>
        private async Task<IList<ParameterListItem>> getParameterListItemsAsync(string code, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            var executeOptions = optionsBuilder.Build();
            var filters = new List<ParameterListFilter>();
            if (executeOptions.ParameterListFilters.ContainsKey(code))
            {
                var paramFilter = executeOptions.ParameterListFilters[code];
                filters.Add(paramFilter);
            }
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var parameterListManager = innerLifetimeScope.Resolve<IParameterListManager>();
                var parameterList = await parameterListManager.GetParameterListByCodeAsync(code, true);
                return await parameterListManager.GetParameterListItemsFilteredAsync(parameterList.ParameterListId, filters);
            }
        }

        /// <summary>
        /// Validates inputs, resolves the datasource by name, checks its licence, substitutes
        /// placeholders using the datasource's dialect and runs the substituted query for a single
        /// value. The engine is picked using the query as written, before substitution, and timeout
        /// is passed to it unchanged. An empty name or query throws ArgumentNullException; each
        /// failure is logged and rethrown.
        /// </summary>
        private async Task<TResult> queryValueAsync<TResult>(string datasourceName, string query, ExecutionOptions options, ILifetimeScope currentLifetimeScope, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException(nameof(datasourceName));
                    }
                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException(nameof(query));
                    }
                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName, true);
                    datasourceService.CheckDatasourceLicense(datasource.Type, true);
                    //Parameter Replacement
                    var queryApplied = applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);
                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    var result = await queryEngine.QueryValueAsync<TResult>(datasource, queryApplied, timeout, cancellationToken);
                    return result.Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Same steps as queryValueAsync, returning the engine's list of values.
        /// </summary>
        private async Task<IList<TResult>> queryListAsync<TResult>(string datasourceName, string query, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException(nameof(datasourceName));
                    }
                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException(nameof(query));
                    }
                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName, true);
                    datasourceService.CheckDatasourceLicense(datasource.Type, true);
                    //Parameter Replacement
                    var queryApplied = applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);
                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    var result = await queryEngine.QueryListAsync<TResult>(datasource, queryApplied, timeout, cancellationToken);
                    return result.Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Same steps as queryValueAsync, returning the engine's DataTable.
        /// </summary>
        private async Task<DataTable> queryTableAsync(string datasourceName, string query, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException(nameof(datasourceName));
                    }
                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException(nameof(query));
                    }
                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName, true);
                    datasourceService.CheckDatasourceLicense(datasource.Type, true);
                    //Parameter Replacement
                    var queryApplied = applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters,innerLifetimeScope);
                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    var result = await queryEngine.QueryTableAsync(datasource, queryApplied, timeout, cancellationToken);
                    return result.Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Same steps for a command without a result; the command text gets the same placeholder
        /// substitution as a query.
        /// </summary>
        private async Task executeCommandAsync(string datasourceName, string command, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException(nameof(datasourceName));
                    }
                    if (string.IsNullOrEmpty(command))
                    {
                        throw new ArgumentNullException(nameof(command));
                    }
                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName, true);
                    datasourceService.CheckDatasourceLicense(datasource.Type, true);
                    //Parameter Replacement
                    var queryApplied = applyQueryParameters(command, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);
                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, command);
                    await queryEngine.ExecuteCommandAsync(datasource, queryApplied, timeout, cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the Command.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Reloads the result in a fresh context with its probe values and probes, parameter
        /// values, test, method and test parameters, evaluates it, clears the stored probe JSON and
        /// saves, then runs issue handling. Evaluation and save failures are logged and rethrown;
        /// issue handling runs outside that try, so its failures propagate without this log.
        /// </summary>
        private async Task evaluateAndSaveTestResultAsync(TestResult testResult, Run run, ExecutionOptions options, CancellationToken cancellationToken)
        {
            using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<DomainContext>();
                try
                {
                    // Loaded with tracking, so the changes made by evaluation are written by
                    // SaveChangesAsync below.
                    var testResultSave = await domainContext.TestResults.Include(t => t.ProbeValues).ThenInclude(pv => pv.Probe)
                    .Include(t => t.ParameterValues).Include(t => t.Test).ThenInclude(ts => ts.Method).Include(t => t.Test).ThenInclude(ts => ts.Parameters).FirstOrDefaultAsync(tr => tr.TestResultId.Equals(testResult.TestResultId));

                    testResult = testResultSave;
                    await evaluateTestResultAsync(testResult, options, cancellationToken);
                    
                    // Clearing after evaluation means the saved probe values of this result no
                    // longer keep their JSON payload.
                    purgeProbeValues(testResult);
                    domainContext.Attach(testResult);
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An error occured while evaluating test-result {TestResultId} of the run {RunId}!", testResult.TestResultId, run.RunId);
                    throw;
                }
                // Issue handling receives the evaluated result, with its new status and defects.
                await issueService.ProcessIssueHandlingAsync(testResult, cancellationToken);
                
            }
        }

        /// <summary>
        /// Only ValueJson is cleared; typed columns, formatted text and durations stay.
        /// </summary>
        private void purgeProbeValues(TestResult testResult)
        {
            //Da der state der testResult.ProbeValues noch von den asycronen SaveProbeValues Methoden genutzt wird
            //koennen die Values nicht bereits dort geloescht werden sondern erst nach der Auswertung
            foreach (var probeValue in testResult.ProbeValues)
            {
                probeValue.ValueJson = null;
            }
        }

        /// <summary>
        /// Resolves the method implementation keyed by the test's method UniqueName and lets it
        /// evaluate; any evaluation exception becomes an Exception status carrying that exception.
        /// The chosen status, defects and defect stats are then written onto the tracked result.
        /// Resolution happens outside the try, so an unknown method name propagates instead of
        /// becoming a status.
        /// </summary>
        private async Task<EvaluateTestResult> evaluateTestResultAsync(TestResult testResult, ExecutionOptions options, CancellationToken cancellationToken)
        {
            logger.Debug("Evaluating result of test {TestId} into test-result {TestResultId}.", testResult.TestId, testResult.TestResultId);
            //Der Engine factored je nach Methode den richtigen MethodEngine.
            var testContext = new TestContext()
            {
                TestResult = testResult
            };
            var method = componentContext.ResolveKeyed<IMethodImplementation>(testResult.Test.Method.UniqueName);
            var evaluateResult = default(EvaluateTestResult);
            try
            {
                evaluateResult = await method.EvaluateTestResultAsync(testContext, options, cancellationToken);

            }
            catch (PrerequisitesNotMetException pex)
            {
                logger.Error(pex, "The TestResult {TestResultId} couldn't be evaluated because prerequisites are not met!", testResult.TestResultId);
                evaluateResult = new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Exception,
                    Exception = pex
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An Exception occured while evaluating the TestResult {TestResultId}!", testResult.TestResultId);
                evaluateResult = new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Exception,
                    Exception = ex
                };
            }
            // The evaluated status must exist in the cached rows.
            var trStatus = testResultStatus
                .FirstOrDefault(tr => tr.TestResultStatusId.Equals((int)evaluateResult.Status));
            testResult.StatusId = trStatus.TestResultStatusId;
            foreach (var defectStat in evaluateResult.DefectStats)
            {
                defectStat.TestResult = testResult;
                testResult.DefectStats.Add(defectStat);
            }
            foreach (var defect in evaluateResult.Defects)
            {
                defect.TestResult = testResult;
                testResult.Defects.Add(defect);
            }
            // The exception message is stored first and replaced by the evaluator's message when
            // that is not blank; the full exception text goes to Exception.
            if (evaluateResult.Exception != null)
            {
                testResult.Message = evaluateResult.Exception.Message;
                testResult.Exception = evaluateResult.Exception.ToString();
            }
            if (!string.IsNullOrWhiteSpace(evaluateResult.Message))
            {
                testResult.Message = evaluateResult.Message;
            }
            // MessageId is copied as the evaluator returned it.
            testResult.MessageId = evaluateResult.MessageId;
            logger.Debug("Finished evaluating result of test {TestId} into test-result {TestResultId}.", testResult.TestId, testResult.TestResultId);
            return evaluateResult;
        }
    }
}
