/*
 * Runs a C# script stored in a handler's configuration as an alert action, compiling it with
 * Roslyn scripting against a globals object. AlertAsync and ValidateAsync both go through
 * RunScriptAsync. Validation passes justSimulate as true, so the script is compiled but never run,
 * and nothing is logged. Each run opens a child lifetime scope and resolves its services there. It
 * builds a JSON log payload holding the configuration, any script log calls and any compiler
 * errors, and hands it to the action log service on success or failure. ScriptAlertScriptGlobals
 * gives the script a surface where every member throws unless it is reassigned, and RunScriptAsync
 * reassigns only the four logging delegates.
 */
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ILogger = Serilog.ILogger;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Script
{
    public class ScriptAlertHandlerImplementation : AlertHandlerImplementationBase, IAlertHandlerImplementation
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Parent scope from which RunScriptAsync opens a short-lived child scope per run, so the
        /// services resolved for one run are disposed with it.
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;

        public ScriptAlertHandlerImplementation(ILogger logger, ILifetimeScope lifetimeScope)
        {
            _logger = logger;
            _lifetimeScope = lifetimeScope;
        }

        public string Identifier => "SCRIPT";

        public Feature RequiredFeature => Feature.ScriptExecution;

        /// <summary>
        /// A real run: the payload starts empty and is filled by RunScriptAsync. Any compile or
        /// runtime exception is logged as a failure there and then propagates to the caller.
        /// </summary>
        public async Task AlertAsync(Guid alertActionId, Alert alert, AlertHandler handler, AlertTrigger trigger, EventContext context, CancellationToken cancellationToken)
        {
            var jLogPayload = new JObject();
            await RunScriptAsync(alertActionId, alert, handler, trigger, context, jLogPayload, cancellationToken, false);
        }

        /// <summary>
        /// Compiles the script without running it and reports the outcome instead of throwing. An
        /// empty EventContext and a random action id are enough, because the simulation never logs
        /// against the id.
        /// </summary>
        public async Task<AlertHandlerValidationResult> ValidateAsync(Alert alert, AlertHandler handler, AlertTrigger trigger, CancellationToken cancellationToken)
        {
            var context = new EventContext();
            var jLogPayload = new JObject();

            try
            {
                // justSimulate true stops after compilation and silences the script log delegates,
                // so a Valid result only means the script compiled.
                await RunScriptAsync(Guid.NewGuid(), alert, handler, trigger, context, jLogPayload, cancellationToken, true);
                return new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Valid
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes Invalid, and compile errors included. The payload carries
                // whatever was added before the failure, such as the configuration and the
                // compilerErrors array.
                return new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Invalid,
                    Message = ex.Message,
                    Exception = ex,
                    Payload = jLogPayload
                };
            }
        }

        /// <summary>
        /// Builds the log payload, wires logging into the script globals, merges imports, compiles,
        /// and in a real run executes the script and records success. Failures are recorded and
        /// rethrown. When justSimulate is true, neither execution nor logging happens, and any
        /// exception still propagates to the caller.
        /// </summary>
        private async Task RunScriptAsync(Guid alertActionId, Alert alert, AlertHandler handler, AlertTrigger trigger, EventContext context, JObject logPayload, CancellationToken cancellationToken, bool justSimulate = false)
        {

            // Services are resolved from this child scope so their lifetime ends when the run
            // finishes, whether it succeeds or throws.
            using (var innerLifetimeScope = _lifetimeScope.BeginLifetimeScope())
            {
                var scriptingManager = innerLifetimeScope.Resolve<IScriptingManager>();
                var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                var alertActionLogService = innerLifetimeScope.Resolve<IAlertActionLogService>();

                //merge the basic payload into the log payload..
                foreach (var item in await alertActionLogService.BuildBasicPayloadAsync(alert, handler, trigger))
                {
                    // JObject.Add throws if a key already exists, so the basic payload must not
                    // use the keys "configuration", "logs" or "compilerErrors" added later. This
                    // merge runs before the try below, so a failure here propagates without a
                    // failure log entry.
                    logPayload.Add(item.Key, item.Value);
                }

                try
                {
                    var scriptBody = getConfigValue("Script", "", handler.ConfigurationXml);
                    var importsString = getConfigValue("Imports", "", handler.ConfigurationXml);
                    logPayload.Add(new JProperty("configuration", new JObject(
                                new JProperty("script", scriptBody),
                                new JProperty("imports", importsString)
                            )));

                    var scriptAlertScriptGlobals = await scriptingManager.BuildScriptAlertScriptGlobalAsync(innerLifetimeScope, context, cancellationToken);
                    var jLogs = new JArray();
                    // The array is attached to the payload before any delegate writes to it. The
                    // delegates append to this same array, so their entries appear under "logs" in
                    // whatever payload is finally logged.
                    logPayload.Add(new JProperty("logs", jLogs));
                    // Replaces the throwing default from ScriptAlertScriptGlobals. In simulation
                    // the call is a silent no-op. Otherwise it adds a UTC-timestamped entry to the
                    // payload and also writes it to Serilog at Debug level.
                    scriptAlertScriptGlobals.LogDebug = (string message) =>
                    {
                        if (!justSimulate)
                        {
                            jLogs.Add(new JObject(
                                new JProperty("timestamp", DateTime.UtcNow),
                                new JProperty("message", message),
                                new JProperty("severity", "debug")));
                            _logger.Debug(message);
                        }
                    };
                    // Same as LogDebug but tagged "info" and written at Information level.
                    scriptAlertScriptGlobals.LogInfo = (string message) =>
                    {
                        if (!justSimulate)
                        {
                            jLogs.Add(new JObject(
                                new JProperty("timestamp", DateTime.UtcNow),
                                new JProperty("message", message),
                                new JProperty("severity", "info")));
                            _logger.Information(message);
                        }
                    };
                    // Same as LogDebug but tagged "warning" and written at Warning level.
                    scriptAlertScriptGlobals.LogWarning = (string message) =>
                    {
                        if (!justSimulate)
                        {
                            jLogs.Add(new JObject(
                                new JProperty("timestamp", DateTime.UtcNow),
                                new JProperty("message", message),
                                new JProperty("severity", "warning")));
                            _logger.Warning(message);
                        }
                    };
                    // Besides recording the message, this nests each exception in the chain under
                    // its outer entry. For example, exception A with inner B yields an entry whose
                    // "exception" holds A's type, message and stack trace, and that object's own
                    // "exception" holds B. A null exception adds no "exception" property.
                    scriptAlertScriptGlobals.LogError = (Exception exception, string message) =>
                    {
                        if (!justSimulate)
                        {
                            var jLog = new JObject(
                    new JProperty("timestamp", DateTime.UtcNow),
                                new JProperty("message", message),
                                new JProperty("severity", "error"));
                            jLogs.Add(jLog);
                            var currentException = exception;
                            var currentJLog = jLog;
                            while (currentException != null)
                            {
                                var nextJException = new JObject(
                                    new JProperty("type", currentException.GetType().FullName),
                                    new JProperty("message", currentException.Message),
                                    new JProperty("stackTrace", currentException.StackTrace)
                                );
                                currentJLog.Add(new JProperty("exception", nextJException));
                                currentException = currentException.InnerException;
                                // The next inner exception attaches to the object just created,
                                // not to the top entry, which builds the nested chain.
                                currentJLog = nextJException;
                            }
                            _logger.Error(exception, message);
                        }
                    };
                    // Starts empty. The scripting manager rewrites the script body and can fill or
                    // replace this list through the ref parameter.
                    var imports = new List<string>();
                    scriptBody = scriptingManager.AttachScriptMethodsToControlScript(scriptBody, ref imports);
                    // Configured imports are merged in only when the setting has visible content.
                    // A blank setting keeps the list the manager produced.
                    if (!string.IsNullOrWhiteSpace(importsString))
                    {
                        imports = scriptingManager.MergeImports(importsString, imports, true);
                    }

                    // Adds the engine and domain assemblies as references so the script can use
                    // their types, such as the globals' result types.
                    var scriptOptions = ScriptOptions.Default
                              .WithImports(imports)
                              .WithReferences(new Assembly[] {
                                    typeof(Server.Engine.Startup).Assembly,
                                    typeof(VELVERO.BrameLia.Server.Domain.DomainContext).Assembly
                              });

                    // With globalsType set, the public members of ScriptAlertScriptGlobals become
                    // top-level identifiers in the script. The object passed to RunAsync must be
                    // of this type.
                    var scr = CSharpScript.Create(scriptBody, globalsType: typeof(ScriptAlertScriptGlobals), options: scriptOptions);

                    try
                    {
                        // Only Error diagnostics block the run. Warnings are dropped and never
                        // reach the payload.
                        var compilerErrors = scr.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                        if (compilerErrors.Count > 0)
                        {
                            //define an array to store errors
                            var jCompilerErrors = new JArray();
                            // The array is attached first and then filled by the loop, so the
                            // payload lists every error.
                            logPayload.Add(new JProperty("compilerErrors", jCompilerErrors));

                            //map the diagnostic list..
                            compilerErrors.ForEach(error =>
                            {
                                var errorMessage = error.GetMessage();
                                var jError = new JObject(
                                            new JProperty("id", error.Id),
                                            new JProperty("message", errorMessage)
                                        );

                                if (error.Location.IsInSource)
                                {
                                    var lineSpan = error.Location.GetLineSpan();
                                    var start_line = lineSpan.StartLinePosition.Line;
                                    var start_char = lineSpan.StartLinePosition.Character;
                                    var end_line = lineSpan.EndLinePosition.Line;
                                    var end_char = lineSpan.EndLinePosition.Character;

                                    var jLocation = new JObject(
                                        new JProperty("kind", error.Location.Kind.ToString().ToUpper()),
                                        new JProperty("start", new JObject(
                                            new JProperty("line", start_line),
                                            new JProperty("character", start_char)
                                        )),
                                        new JProperty("end", new JObject(
                                            new JProperty("line", end_line),
                                            new JProperty("character", end_char)
                                        ))
                                    );
                                    jError.Add("location", jLocation);
                                }
                                //push the error item to the error stack..
                                jCompilerErrors.Add(jError);
                                _logger.Error("Script-Error: {Message}", errorMessage);
                            });
                            // The exception carries the diagnostics. In validation, ValidateAsync
                            // turns it into an Invalid result. In a real run, the outer catch logs
                            // the failure with the payload that now holds compilerErrors.
                            throw new ScriptCompilationException("Cannot execute the script because there are script errors that need to be fixed.", compilerErrors);
                        }
                    }
                    catch (ScriptCompilationException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    // Execution and success logging happen only in a real run. A simulation ends
                    // here after a clean compile.
                    if (!justSimulate)
                    {
                        //all right... the script is compiled. lets run it..
                        await scr.RunAsync(scriptAlertScriptGlobals, cancellationToken);

                        // log success
                        await alertActionLogService.LogSuccessAsync(logPayload, alertActionId, GetType());
                    }

                }
                catch (Exception ex)
                {
                    // In a real run the failure is recorded with the payload as built so far,
                    // including the configuration, the script's own log entries and any compiler
                    // errors. The exception is always rethrown, which is how ValidateAsync learns
                    // of failures.
                    if (!justSimulate)
                    {
                        // log failure
                        await alertActionLogService.LogFailureAsync(logPayload, ex, alertActionId, GetType());
                        _logger.Error(ex, "An exception occured while processing an E-Mail alert.");
                    }
                    // fail
                    throw;
                }
            }
        }

    }


    /// <summary>
    /// Globals object the alert script runs against. Its members are delegates that can be replaced
    /// after construction.
    /// </summary>
    public class ScriptAlertScriptGlobals : Engine.Alerts.Globals.AlertScriptGlobals
    {
        public ScriptAlertScriptGlobals(EventContext eventContext) : base(eventContext)
        {
            {
                // Every member listed here starts as a delegate that throws
                // NotImplementedException with this shared message. A script can therefore compile
                // against any of them, but a call fails at run time unless the member was
                // reassigned first.
                var defaultError = "This method is not implemented by design!";
                Configure = new Action<Action<ExecutionOptionsBuilder>>((_) => throw new NotImplementedException(defaultError));
                GetSnippet = new Func<string, string>((_) => throw new NotImplementedException(defaultError));
                ReplacePlaceholder = new Func<string, string, object, string>((_, __, ___) => throw new NotImplementedException(defaultError));
                QueryValue = new Func<string, string, object>((_, __) => throw new NotImplementedException(defaultError));
                QueryList = new Func<string, string, IList<object>>((_, __) => throw new NotImplementedException(defaultError));
                QueryTable = new Func<string, string, System.Data.DataTable>((_, __) => throw new NotImplementedException(defaultError));
                ExecuteCommand = new Action<string, string>((_, __) => throw new NotImplementedException(defaultError));
                ExecuteTestsByIds = new Func<List<int>, SuiteResultSummary>((_) => throw new NotImplementedException(defaultError));
                ExecuteTestsByIdsAsync = new Func<List<int>, int, Task<SuiteResultSummary>>((_, __) => throw new NotImplementedException(defaultError));
                ExecuteTests = new Func<List<Test>, SuiteResultSummary>((_) => throw new NotImplementedException(defaultError));
                ExecuteTestsAsync = new Func<List<Test>, int, Task<SuiteResultSummary>>((_, __) => throw new NotImplementedException(defaultError));
                ExecuteActiveTests = new Func<SuiteResultSummary>(() => throw new NotImplementedException(defaultError));
                ExecuteActiveTestsAsync = new Func<int, Task<SuiteResultSummary>>((_) => throw new NotImplementedException(defaultError));
                ExecuteTestsByTag = new Func<string, SuiteResultSummary>((_) => throw new NotImplementedException(defaultError));
                ExecuteTestsByTagAsync = new Func<string, int, Task<SuiteResultSummary>>((_, __) => throw new NotImplementedException(defaultError));
                GetTestIdsByTag = new Func<string, List<int>>((_) => throw new NotImplementedException(defaultError));
                SetParameter = new Action<string, object>((_, __) => throw new NotImplementedException(defaultError));
                GetParameter = new Func<string, object>((_) => throw new NotImplementedException(defaultError));
                GetParameterListItems = new Func<string, IList<ParameterListItem>>((_) => throw new NotImplementedException(defaultError));
                FilterParameterListById = new Action<string, long>((_, __) => throw new NotImplementedException(defaultError));
                FilterParameterListByIds = new Action<string, long[]>((_, __) => throw new NotImplementedException(defaultError));
                FilterParameterListByFieldValue = new Action<string, string, object>((_, __, ___) => throw new NotImplementedException(defaultError));
                FilterParameterListByFieldValues = new Action<string, string, object[]>((_, __, ___) => throw new NotImplementedException(defaultError));
                LogDebug = new Action<string>((_) => throw new NotImplementedException(defaultError));
                LogInfo = new Action<string>((_) => throw new NotImplementedException(defaultError));
                LogWarning = new Action<string>((_) => throw new NotImplementedException(defaultError));
                LogError = new Action<Exception, string>((_, __) => throw new NotImplementedException(defaultError));
                AttachToTestResult = new Action<long, string, object>((_, __, ___) => throw new NotImplementedException(defaultError));
                ExecuteAsync = new Func<Task<TestResultSummary>>(() => throw new NotImplementedException(defaultError));
                SetComment = new Action<string>((_) => throw new NotImplementedException(defaultError));
                SetIssueIdentifier = new Action<string>((_) => throw new NotImplementedException(defaultError));
                SetIssueTitle = new Action<string>((_) => throw new NotImplementedException(defaultError));
                SetIssueDescription = new Action<string>((_) => throw new NotImplementedException(defaultError));
                SetIssueAssignedTo = new Action<string>((_) => throw new NotImplementedException(defaultError));
                SetIssueOwnedBy = new Action<string>((_) => throw new NotImplementedException(defaultError));
            }
        }

        /// <summary>
        /// Declared only here, not hiding a base member, and it throws by default like the others.
        /// </summary>
        public Action<Action<ExecutionOptionsBuilder>> Configure { get; set; }

        /// <summary>
        /// The constructor does not assign it, so it stays null until something sets it.
        /// </summary>
        public ScriptContext Context { get; set; }
        /// <summary>
        /// The "new" modifier hides the base member of the same name. A script compiled against
        /// this globals type binds to these settable delegates, never to the base ones.
        /// </summary>
        public new Func<string, string> GetSnippet { get; set; }
        public new Func<string, string, object, string> ReplacePlaceholder { get; set; }
        public new Func<string, string, object> QueryValue { get; set; }
        public new Func<string, string, IList<object>> QueryList { get; set; }
        public new Func<string, string, System.Data.DataTable> QueryTable { get; set; }
        public new Action<string, string> ExecuteCommand { get; set; }
        public new Func<List<int>, SuiteResultSummary> ExecuteTestsByIds { get; set; }
        public new Func<List<int>, int, Task<SuiteResultSummary>> ExecuteTestsByIdsAsync { get; set; }
        public new Func<List<Test>, SuiteResultSummary> ExecuteTests { get; set; }
        public new Func<List<Test>, int, Task<SuiteResultSummary>> ExecuteTestsAsync { get; set; }
        public new Func<SuiteResultSummary> ExecuteActiveTests { get; set; }
        public new Func<int, Task<SuiteResultSummary>> ExecuteActiveTestsAsync { get; set; }
        public new Func<string, SuiteResultSummary> ExecuteTestsByTag { get; set; }
        public new Func<string, int, Task<SuiteResultSummary>> ExecuteTestsByTagAsync { get; set; }
        public new Func<string, List<int>> GetTestIdsByTag { get; set; }
        public new Action<string, object> SetParameter { get; set; }
        public new Func<string, object> GetParameter { get; set; }
        public new Func<string, IList<ParameterListItem>> GetParameterListItems { get; set; }
        public new Action<string, long> FilterParameterListById { get; set; }
        public new Action<string, long[]> FilterParameterListByIds { get; set; }
        public new Action<string, string, object> FilterParameterListByFieldValue { get; set; }
        public new Action<string, string, object[]> FilterParameterListByFieldValues { get; set; }
        /// <summary>
        /// RunScriptAsync reassigns these four logging members on every run. Every other member
        /// keeps its throwing default from the constructor.
        /// </summary>
        public new Action<string> LogDebug { get; set; }
        public new Action<string> LogInfo { get; set; }
        public new Action<string> LogWarning { get; set; }
        public new Action<Exception, string> LogError { get; set; }
        public new Action<long, string, object> AttachToTestResult { get; set; }
        public new Func<Task<TestResultSummary>> ExecuteAsync { get; set; }
        public new Action<string> SetComment { get; set; }
        public new Action<string> SetIssueIdentifier { get; set; }
        public new Action<string> SetIssueTitle { get; set; }
        public new Action<string> SetIssueDescription { get; set; }
        public new Action<string> SetIssueAssignedTo { get; set; }
        public new Action<string> SetIssueOwnedBy { get; set; }
    }
}
