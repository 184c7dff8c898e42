/*
 * Evaluates a test by running each active rule's C# script against every row of the probe value
 * that the rule is bound to. The per-row boolean outcomes become defects, defect statistics, rule
 * results and an overall test status. EvaluateTestResultAsync opens a child Autofac scope, loads
 * the rules and hands each one to processProbeBoundRuleAsync. That method runs an optional
 * pre-execution script, carries the script's variables into the compiled control script, and runs
 * the control script once per row. BuildGlobals wires script-callable delegates to query, command,
 * snippet, parameter and parameter-list helpers that share one ExecutionOptionsBuilder per rule,
 * so parameters and filters a script sets affect its later queries. applyQueryParameters fills
 * {{...}} placeholders in queries and commands before they reach a query engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Data;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.TestRules
{
    /// <summary>
    /// Method implementation that needs at least one probe and sets no upper bound on probes. It
    /// exposes two configurable parameters and four translated messages keyed by message id; the
    /// evaluation code refers to these ids.
    /// </summary>
    public class TestRulesMethod : IMethodImplementation
    {
        /// <summary>
        /// Receives script compile errors and query failures, and also the messages that scripts
        /// log through the LogDebug, LogInfo, LogWarning and LogError globals.
        /// </summary>
        private readonly Serilog.ILogger logger;

        /// <summary>
        /// Root scope from which each evaluation begins its own child scope; services are resolved
        /// only from those child scopes, never from this field directly.
        /// </summary>
        private readonly Autofac.ILifetimeScope lifetimeScope;

        /// <summary>
        /// The scope passed in must live as long as this instance, because every evaluation begins
        /// child scopes from it.
        /// </summary>
        public TestRulesMethod(Serilog.ILogger logger, Autofac.ILifetimeScope lifetimeScope)
        {
            this.logger = logger;
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// At least one probe must be supplied; MaxProbesCount being null leaves the upper bound
        /// open.
        /// </summary>
        public int? MinProbesCount => 1;

        public int? MaxProbesCount => null;

        /// <summary>
        /// Rebuilt on every read, so each caller gets a fresh list and changing it does not affect
        /// other readers.
        /// </summary>
        public List<IssueProcessingDefinition> IssueProcessingDefinitions =>
            new List<IssueProcessingDefinition>
            {
                new IssueProcessingDefinition() {IssueProcessingMode = IssueProcessingMode.Error},
                new IssueProcessingDefinition() {IssueProcessingMode = IssueProcessingMode.Importance},
                new IssueProcessingDefinition() {IssueProcessingMode = IssueProcessingMode.NoIssue}
            };

        /// <summary>
        /// Built once, on the first access to ParameterDefinitions. getParameterOfContext looks up
        /// entries here by UniqueName, ignoring case, to get the Guid that links a stored
        /// TestParameter to its definition.
        /// </summary>
        private Lazy<List<MethodParameterDefinition>> parameterDefinitionsLazy = new Lazy<List<MethodParameterDefinition>>(() =>
        {
            // -1 is the lower bound because it is the no-limit value; processProbeBoundRuleAsync
            // turns it into int.MaxValue before comparing counts.
            var maxDefectsStoredRuleBreachesMin = -1;
            var maxDefectsStoredRuleBreachesMax = int.MaxValue;
            var maxDefectsStoredRuleBreachesStep = 1;

            return new List<MethodParameterDefinition>
            {
                new MethodParameterDefinition()
                {
                    // TestParameter.MethodParameterId must equal this Id for getParameterOfContext
                    // to find the stored value of this parameter.
                    Id = Guid.Parse("85F30C26-B4E9-4AF1-BBA5-CFE172CDD2F4"),
                    UniqueName = "MaxDefectsStoredRuleBreaches",
                    Type = MethodParameterType.Integer,
                    Unit = MethodParameterUnit.None,
                    Label = new Dictionary<string,string>()
                    {
                        {"en", "Max. rule breaches stored"},
                        {"de", "Max. Anzahl verletzter Regeln"}
                    },
                    Description = new Dictionary<string,string>()
                    {
                        {"en", "Enter the maximum amount of rule-breaches stored in the test results. (-1 = no limit)"},
                        {"de", "Geben Sie an, wieviele Regel-Verletzungen im Testresultat maximal gespeichert werden sollen. (-1 = keine Limite)"}
                    },
                    Help = new Dictionary<string, string>()
                    {
                        {"en", "https://docs.example/en/doc/testmethods/testrules"},
                        {"de", "https://docs.example/de/doc/testmethods/testrules"}
                    },
                    Sort = 1,
                    Required = false,
                    DefaultValue = 100,
                    MinNumericValue = maxDefectsStoredRuleBreachesMin,
                    MaxNumericValue = maxDefectsStoredRuleBreachesMax,
                    NumericSteps = maxDefectsStoredRuleBreachesStep,
                    NumericDecimalPlaces = 0
                },
                new MethodParameterDefinition()
                {
                    Id = Guid.Parse("5838ECE3-A1E7-472B-8161-B4B272F7EE29"),
                    UniqueName = "DataProtection",
                    Type = MethodParameterType.List,
                    Unit = MethodParameterUnit.None,
                    Label = new Dictionary<string, string>()
                    {
                        {"en", "Data Protection Level"},
                        {"de", "Datenschutz"}
                    },
                    Description = new Dictionary<string, string>()
                    {
                        {"en", "Choose what data should be stored in the testresults."},
                        {"de", "Wählen Sie die in den Testresultaten zu speichernden Daten aus."}
                    },
                    Help = new Dictionary<string, string>()
                    {
                        {"en", "https://docs.example/en/doc/testmethods/testrules"},
                        {"de", "https://docs.example/de/doc/testmethods/testrules"}
                    },
                    ListItems = new List<MethodParameterListItem>
                    {
                        new MethodParameterListItem
                        {
                            // processProbeBoundRuleAsync compares these keys after upper-casing
                            // the stored value. NOPERSISTENCE forces zero stored defects,
                            // KEYVALUES adds a JSON copy of the row to each defect, and KEY stores
                            // only the row key; KEY is also the fallback when nothing is set.
                            Key = "NOPERSISTENCE",
                            Sort = 1,
                            Label = new Dictionary<string, string>
                            {
                                {"en", "Do not save any data"},
                                {"de", "Keine Daten speichern"}
                            }
                        },
                        new MethodParameterListItem
                        {
                            Key = "KEY",
                            Sort = 2,
                            Label = new Dictionary<string, string>
                            {
                                {"en", "Store key values only"},
                                {"de", "Nur Schlüsselwerte speichern"}
                            }
                        },
                        new MethodParameterListItem
                        {
                            Key = "KEYVALUES",
                            Sort = 3,
                            Label = new Dictionary<string, string>
                            {
                                {"en", "Store key values, column names and values"},
                                {"de", "Schlüsselwerte, Spaltennamen und Werte speichern"}
                            }
                        }
                    },
                    Sort = 2,
                    Required = true,
                    DefaultValue = "KEY"
                }
            };
        });
        /// <summary>
        /// Returns the lazily built list, so every caller sees the same instance.
        /// </summary>
        public List<MethodParameterDefinition> ParameterDefinitions => parameterDefinitionsLazy.Value;

        /// <summary>
        /// Message ids used in results: 100 for unexpected errors, 101 for rule scripts that fail
        /// to compile, 102 for a breached row (also the code of its defects and defect stats), and
        /// 103 for a test with at least one breached rule.
        /// </summary>
        private Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() =>
        {
            return new Dictionary<int, Dictionary<string, string>>
            {
                {100, new Dictionary<string, string>{{ "en", "The test has been stopped because of an error." }, { "de", "Die Testausführung wurde aufgrund eines Fehlers abgebrochen." }}},
                {101, new Dictionary<string, string>{{ "en", "A rules script or expression is invalid." }, { "de", "Das Skript oder der Ausdruck einer Regel ist ungültig." }}},
                {102, new Dictionary<string, string>{{ "en", "A rule failed." }, { "de", "Eine Regel wurde verletzt." }}},
                {103, new Dictionary<string, string>{{ "en", "At least one rule failed." }, { "de", "Mindestens eine Regel wurde verletzt." }}}
            };
        });
        public Dictionary<int, Dictionary<string, string>> MessageTranslations => messageTranslationsLazy.Value;

        /// <summary>
        /// Evaluates all active rules of the test in context and folds their rule results into one
        /// EvaluateTestResult; a breach outranks an error, which outranks success. As a side effect
        /// it writes fresh Defects and RuleResults lists onto context.TestResult.
        /// PrerequisitesNotMetException escapes to the caller, and any other exception becomes an
        /// Error result with id 100.
        /// </summary>
        public async Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken)
        {
            // Everything resolved here, including the scope handed to the script helpers, is
            // disposed when evaluation ends, so script callbacks must not run after this call
            // returns.
            using (ILifetimeScope innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
            {
                EvaluateTestResult result = null;

                ITestEngine testEngine = innerLifetimeScope.Resolve<ITestEngine>();
                ITestService testService = innerLifetimeScope.Resolve<ITestService>();
                // One scripting manager serves every rule of this evaluation.
                IScriptingManager scriptingManager = innerLifetimeScope.Resolve<IScriptingManager>();

                try
                {
                    // Rules are loaded by the TestResult's TestId. Their order decides the
                    // evaluation order and which errored rule supplies the error result.
                    List<TestRule> rules = await testService.GetRulesOfTestAsync(context.TestResult.TestId);

                    //only active rules please
                    rules = rules.Where(r => r.IsActive).ToList();

                    // Both lists are replaced rather than appended to, so evaluating the same
                    // TestResult again discards earlier rule results. Defects is left empty here;
                    // defects reach the caller through the returned result and through each rule
                    // result.
                    context.TestResult.Defects = new List<TestResultDefect>();
                    context.TestResult.RuleResults = new List<TestRuleResult>();
                    // Holds the EvaluateTestResult of the first rule whose status is Error. Later
                    // errored rules are counted, but their messages and exceptions are not
                    // surfaced.
                    EvaluateTestResult erroredResult = null;

                    // Rules run one after another, in list order; each gets its own globals,
                    // scripts and options builder inside processProbeBoundRuleAsync.
                    foreach (TestRule rule in rules)
                    {
                        (EvaluateTestResult Result, TestRuleResult RuleResult) ruleResult;
                        try
                        {
                            // A rule without a probe binding aborts the whole evaluation; the
                            // outer catch turns this into an Error result with id 100.
                            if (rule.BoundToProbe == null)
                            {
                                throw new NotImplementedException("Unbound TestRules are not implemented yet!");
                            }

                            // A rule whose script fails to compile comes back as an Error rule
                            // result. Other exceptions, such as a script returning a non-boolean
                            // value or a bound probe that errored, propagate and end the loop.
                            ruleResult = await processProbeBoundRuleAsync(context, rule, scriptingManager,
                                options, innerLifetimeScope, cancellationToken);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Links the rule result back to its test result before it is added to the
                        // test result's list.
                        ruleResult.RuleResult.TestResult = context.TestResult;
                        context.TestResult.RuleResults.Add(ruleResult.RuleResult);

                        //dispose unneeded big entity graph
                        ruleResult.RuleResult.TestRule = null;

                        // Only the first errored rule's result is kept, and it becomes the overall
                        // result only when no rule was breached.
                        if (ruleResult.RuleResult.Status == TestRuleResultStatus.Error && erroredResult == null)
                        {
                            erroredResult = ruleResult.Result;
                        }
                    }

                    // Every rule result has exactly one of the statuses Success, Failed or Error,
                    // so these three counts add up to the number of evaluated rules.
                    int succeededRules = context.TestResult.RuleResults.Count(rr => rr.Status == TestRuleResultStatus.Success);
                    int breachedRules = context.TestResult.RuleResults.Count(rr => rr.Status == TestRuleResultStatus.Failed);
                    int erroredRules = context.TestResult.RuleResults.Count(rr => rr.Status == TestRuleResultStatus.Error);
                    
                    // Any breached rule makes the test Failed with id 103, even if other rules
                    // errored; errors decide the outcome only when nothing was breached. For
                    // example, three rules ending Success, Failed and Error give Failed with the
                    // single-rule message.
                    if (breachedRules > 0)
                    {
                        string invalidRulesMessage = "";

                        if (breachedRules == 1)
                        {
                            invalidRulesMessage = $"There was one rule that was breached at least once!";
                        }
                        else
                        {
                            invalidRulesMessage = $"There were {breachedRules} rules that were breached at least once!";
                        }

                        // Defects and stats of every rule are flattened into the test-level
                        // result, whatever each rule's status.
                        result = new EvaluateTestResult()
                        {
                            Defects = context.TestResult.RuleResults
                                .SelectMany(rr => rr.Defects).ToList(),
                            DefectStats = context.TestResult.RuleResults
                                .SelectMany(rr => rr.DefectStats).ToList(),
                            Status = TestResultStatusEnum.Failed,
                            Message = invalidRulesMessage,
                            MessageId = 103
                        };
                    }
                    else if (erroredRules > 0)
                    {
                        // Reuses the first errored rule's result and forces its status to Error,
                        // keeping its message id (101 or 100), message and exception.
                        result = erroredResult;
                        result.Status = TestResultStatusEnum.Error;
                        // Defects from rules that succeeded or were within tolerance are still
                        // attached, because every rule's list is concatenated regardless of
                        // status.
                        result.Defects = context.TestResult.RuleResults
                            .SelectMany(rr => rr.Defects).ToList();
                        result.DefectStats = context.TestResult.RuleResults
                            .SelectMany(rr => rr.DefectStats).ToList();
                    }
                    else
                    {
                        // Also reached when the test has no active rules, which gives Success with
                        // empty defect lists.
                        result = new EvaluateTestResult()
                        {
                            Defects = context.TestResult.RuleResults
                                .SelectMany(rr => rr.Defects).ToList(),
                            DefectStats = context.TestResult.RuleResults
                                .SelectMany(rr => rr.DefectStats).ToList(),
                            Status = TestResultStatusEnum.Success
                        };
                    }

                    return result;
                }
                catch (PrerequisitesNotMetException)
                {
                    // Rethrown so the caller can tell that a bound probe's own query errored, as
                    // opposed to a failure during rule evaluation.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure is reported as an Error result that carries the exception.
                    // This includes the unbound-rule exception and a script returning a
                    // non-boolean value.
                    return new EvaluateTestResult()
                    {
                        Status = TestResultStatusEnum.Error,
                        Message = "The Test-Evaluation threw an unhandled exception!",
                        MessageId = 100,
                        Exception = exception
                    };
                }
            }
        }

        /// <summary>
        /// Evaluates one rule against every row of its bound probe value and returns both the
        /// rule-level EvaluateTestResult and the TestRuleResult to store. The order matters: build
        /// globals, normalise the control script, run the pre-execution script, prepend its
        /// variables, compile, and only then load the probe table and run the compiled script once
        /// per row.
        /// </summary>
        private async Task<(EvaluateTestResult Result, TestRuleResult RuleResult)> processProbeBoundRuleAsync(TestContext context, TestRule rule, IScriptingManager scriptingManager, ExecutionOptions options, ILifetimeScope lifetimeScope, CancellationToken cancellationToken)
        {
            // One globals instance serves the pre-execution script and every row run of the
            // control script, so parameters and filters set through its helpers persist across
            // rows of this rule.
            ProbeBoundScriptGlobals globals = BuildGlobals(lifetimeScope, options, cancellationToken);

            // A script starting with '=' is treated as an expression: '= Value > 0' becomes
            // 'return Value > 0', and the semicolon step then completes it to 'return Value > 0;'.
            string controlScript = rule.Script.Trim();
            if (controlScript.StartsWith("="))
            {
                //parse expression to script
                controlScript = $"return {controlScript.Substring(1).Trim()}";
            }

            //ensure ending semicolon ...
            if (!controlScript.EndsWith(";"))
            {
                controlScript = controlScript + ";";
            }

            // A blank or missing pre-execution script becomes an empty string, so RunAsync below
            // always gets code to run.
            string preExecutionScript =
                !string.IsNullOrWhiteSpace(rule.PreExecuteScript) ? rule.PreExecuteScript.Trim() : "";

            // Collects the namespaces the script needs. The scripting manager fills it through the
            // ref parameter, and it is then merged with the rule's own imports.
            List<string> imports = new List<string>();

            //first replace .GetErrors() Method with implementation
            controlScript =
                scriptingManager.AttachScriptMethodsToControlScript(controlScript, ref imports);

            if (!string.IsNullOrWhiteSpace(rule.Imports))
            {
                //add rule-specific imports to inferred imports
                imports = scriptingManager.MergeImports(rule.Imports, imports, true);
            }

            // Both the pre-execution script and the control script compile with this same option
            // set. It references the engine and domain assemblies so that script code can use
            // their types.
            var scriptOptions = ScriptOptions.Default
                .WithImports(imports)
                .WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);

            // Accumulates one declaration per pre-script variable, each reading its value back out
            // of globals._variables.
            string variableTranslationCode = "";

            // Runs once per rule, before any row is processed. It can use the same helper
            // delegates as the control script, and the variables it declares become variables of
            // the control script.
            ScriptState<object> preExecutionState =
                await CSharpScript.RunAsync(preExecutionScript, scriptOptions, globals, null, cancellationToken);

            //serial everything that shall go into the environment of the control script like this:
            //var string MyVar = (string)_variables["MyVar"];

            foreach (var variable in preExecutionState.Variables)
            {
                // Builds a C# type name from namespace and name, cutting off any generic arity
                // suffix such as the `1 in List`1.
                string typeName = $"{variable.Type.Namespace}.{variable.Type.Name}";
                if (typeName.Contains("`"))
                {
                    typeName = typeName.Substring(0, typeName.IndexOf("`"));
                }

                // Generic arguments are appended one level deep; a Dictionary<string,int> variable
                // gives 'System.Collections.Generic.Dictionary<System.String,System.Int32>'.
                if (variable.Type.IsGenericType)
                {
                    typeName += "<";
                    int ix = 0;
                    foreach (var genericArg in variable.Type.GenericTypeArguments)
                    {
                        // A comma is written before every generic argument except the first.
                        if (ix > 0)
                        {
                            typeName += ",";
                        }

                        var genericArgName = $"{genericArg.Namespace}.{genericArg.Name}";
                        if (genericArgName.Contains("`"))
                        {
                            genericArgName = genericArgName.Substring(0, genericArgName.IndexOf("`"));
                        }

                        typeName += genericArgName;
                        ix++;
                    }

                    typeName += ">";
                }

                // The value travels through the shared globals dictionary, and the generated line
                // casts it back to its type, e.g. 'System.Int32 limit =
                // (System.Int32)_variables["limit"];' followed by CRLF.
                globals._variables[variable.Name] = variable.Value;
                variableTranslationCode +=
                    $"{typeName} {variable.Name} = ({typeName})_variables[\"{variable.Name}\"];\r\n";
            }

            // and prepend all translated variables at the beginning of the control script.
            controlScript = $"{variableTranslationCode}{controlScript}";

            // Created once per rule and reused for every row. The globals type given here must
            // match the object later passed to RunAsync.
            var script = CSharpScript
                .Create(controlScript, scriptOptions, typeof(ProbeBoundScriptGlobals), null);

            try
            {
                // Only error-severity diagnostics block execution; warnings are ignored.
                List<Microsoft.CodeAnalysis.Diagnostic> errors =
                    script.Compile(cancellationToken)
                        .Where(msg => msg.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToList();

                // Each error is logged on its own line before the exception is raised, so the log
                // shows every message even though the exception carries the whole list.
                if (errors.Count > 0)
                {
                    //we have errors while compiling the script!!!
                    errors.ForEach(error =>
                    {
                        logger.Error("Script-Error: {Message}", error.GetMessage());
                    });

                    throw new ScriptCompilationException(
                        "Cannot execute the ControlScript because there are script errors that need to be fixed.",
                        errors);
                }
            }
            catch (ScriptCompilationException scriptCompilationException)
            {
                // A compile failure becomes an Error rule result with id 101, zero counters and
                // empty defect lists, and is returned rather than thrown, so the remaining rules
                // still run.
                var evaluationResult = new EvaluateTestResult();
                evaluationResult.Exception = scriptCompilationException;
                evaluationResult.MessageId = 101;
                evaluationResult.Message = "The script of the rule couldn't be compiled!";

                var ruleResult = new TestRuleResult()
                {
                    TestRule = rule,
                    TestRuleId = rule.TestRuleId,
                    CreatedAt = DateTime.UtcNow,
                    Processed = 0,
                    Failures = 0,
                    Succeeded = 0,
                    Successrate = 0.0m,
                    FaultTolerance = rule.FaultTolerance,
                    FaultToleranceType = rule.FaultToleranceType,
                    Defects = new List<TestResultDefect>(),
                    DefectStats = new List<TestResultDefectStats>(),
                    Status = TestRuleResultStatus.Error
                };

                return (evaluationResult, ruleResult);
            }
            catch (Exception exception)
            {
                // Any other exception during compilation is handled the same way, but with id 100.
                var evaluationResult = new EvaluateTestResult();
                evaluationResult.Exception = exception;
                evaluationResult.MessageId = 100;
                evaluationResult.Message = "There was an unknown error!";

                var ruleResult = new TestRuleResult()
                {
                    TestRule = rule,
                    TestRuleId = rule.TestRuleId,
                    CreatedAt = DateTime.UtcNow,
                    Processed = 0,
                    Failures = 0,
                    Succeeded = 0,
                    Successrate = 0.0m,
                    FaultTolerance = rule.FaultTolerance,
                    FaultToleranceType = rule.FaultToleranceType,
                    Defects = new List<TestResultDefect>(),
                    DefectStats = new List<TestResultDefectStats>(),
                    Status = TestRuleResultStatus.Error
                };

                return (evaluationResult, ruleResult);
            }

            // Prepare the Linq-query that returns the data-table from the session
            int probeIndex = context.TestResult.ProbeValues
                .Select(pv => pv.ProbeId).ToList().FindIndex(probeId =>
                    probeId.Equals(rule.BoundToProbe.ProbeId));

            // Get the probe-value that this methods is bound to
            ProbeValue boundProbeValue = context.TestResult.ProbeValues
                .FirstOrDefault(pv => pv.ProbeId.Equals(rule.BoundToProbe.ProbeId));

            // A probe whose query errored makes every rule bound to it impossible to evaluate.
            // This exception passes through EvaluateTestResultAsync to its caller.
            if (boundProbeValue.StatusId == (int) TestResultStatusEnum.Error)
            {
                throw new PrerequisitesNotMetException(
                    $"The TestRules cannot be evaluated, because querying the probe {boundProbeValue.ProbeId} resulted in an exception!");
            }

            DataTable boundTable = null;

            // A null ValueJson marks a scalar probe value. It is wrapped into a one-row,
            // one-column table so that scalars and tables go through the same per-row loop.
            if (boundProbeValue.ValueJson == null)
            {
                // probe-value is scalar, wrap it into a DataTable
                boundTable = buildDataTableFromScalarProbeValue(boundProbeValue);
            }
            else
            {
                // probe-value is a json-encoded DataTable ...
                boundTable = boundProbeValue.ValueJson.FromJson();
            }

            // Column list handed to CellsCollection for every row.
            List<DataColumn> columns = boundTable.Columns.OfType<DataColumn>().ToList();

            // Key columns are those that carry a KeyOrdinal extended property. The value is
            // unboxed as long, so it must have been stored as a long.
            var keyOrdinals = boundTable.Columns.OfType<DataColumn>()
                .Select(col => new {col, keyOrdinal = col.ExtendedProperties["KeyOrdinal"]})
                .Where(colInfo => colInfo.keyOrdinal != null)
                .Select(colInfo => new {colInfo.col, keyOrdinal = (long) colInfo.keyOrdinal}).ToList();
            
            // Sorted by ordinal so that composite keys are always built in the same column order.
            List<(DataColumn col, long keyOrdinal)> keyColumns =
                keyOrdinals.OrderBy(colInfo => colInfo.keyOrdinal).Select(colInfo => (colInfo.col, colInfo.keyOrdinal)).ToList();
            
            bool hasKeyColumns = keyColumns.Any();
            
            // A missing or blank DataProtection parameter falls back to KEY. getParameterOfContext
            // throws only if no definition has this name, not if the test lacks a value.
            var dataProtectionParam = getParameterOfContext(context.TestResult, "DataProtection");
            string dataProtectionLevel = dataProtectionParam != null && !string.IsNullOrWhiteSpace(dataProtectionParam.ValueString)
                ? dataProtectionParam.ValueString.ToUpper()
                : "KEY";

            List<TestResultDefect> ruleResultDefects = new List<TestResultDefect>();
            List<TestResultDefectStats> ruleResultDefectStats = new List<TestResultDefectStats>();

            // Max number of defects stored (either for the test-result or the rule-result)
            var maxDefectsStoredRuleBreachesParam = getParameterOfContext(context.TestResult, "MaxDefectsStoredRuleBreaches");
            // A missing parameter, or one without a numeric value, gives 100, the same as the
            // definition's DefaultValue.
            int maxDefectsStored = (int) (maxDefectsStoredRuleBreachesParam?.ValueNumeric ?? 100);
            // -1 means unlimited and becomes int.MaxValue, so the later 'Total > limit' check can
            // never trip.
            if (maxDefectsStored == -1)
            {
                maxDefectsStored = int.MaxValue;
            }

            // NOPERSISTENCE overrides any limit: stats still count every breach, but no defect
            // item is kept.
            if (dataProtectionLevel == "NOPERSISTENCE")
            {
                maxDefectsStored = 0;
            }

            // Storage limit per defect code. Only code 102 is used; a null value would mean no
            // limit.
            Dictionary<int, int?> maxDefectsStoredByCode = new Dictionary<int, int?>()
            {
                {102, maxDefectsStored}
            };

            // Materialised so rows can be addressed by index. rowIndex feeds the defect Location
            // and, as a 1-based number, the messages.
            var eachDataRow = boundTable.Rows.OfType<DataRow>().ToList();
            for (int rowIndex = 0; rowIndex < eachDataRow.Count; rowIndex++)
            {
                DataRow dataRow = eachDataRow[rowIndex];

                string uniqueKey = null;

                // The composite key joins the key-column values in ordinal order with '|'; values
                // 42 and 'A' give '42|A'. Without key columns, uniqueKey stays null and messages
                // name the row by its 1-based position.
                if (hasKeyColumns)
                {
                    //unique key does only need to be computed if there are key-columns available!
                    StringBuilder strBuilder = new StringBuilder();

                    for (var index = 0; index < keyColumns.Count; index++)
                    {
                        var colInfo = keyColumns[index];
                        var value = dataRow[colInfo.col];
                        if (index > 0)
                        {
                            strBuilder.Append("|");
                        }

                        strBuilder.Append(value);
                    }

                    uniqueKey = strBuilder.ToString();
                }

                // Swaps the per-row data view on the shared globals before each run; this is sound
                // only because each run is awaited before the next row starts.
                globals._data = new CellsCollection(dataRow, columns);

                // Runs the precompiled script. The generated declarations re-read the pre-script
                // variables from _variables on every row.
                object result = (await script.RunAsync(globals, cancellationToken)).ReturnValue;

                // returned value must be a bool! NO evaluation needed!
                if (result is bool)
                {
                    bool success = (bool) result;

                    // A false return marks the row as breaching the rule; rows returning true add
                    // nothing.
                    if (!success)
                    {

                        // the test-rule failed, this means, that the defect count gets incremented and a
                        // defect occurance is added

                        // Severity Error
                        var defStat = ruleResultDefectStats.FirstOrDefault(ds => ds.Code == 102 && ds.ProbeValueId == boundProbeValue.ProbeValueId);
                        // One stat exists per code and probe value, created on the first breach;
                        // no stat means the rule had no breaches.
                        if (defStat == null)
                        {
                            defStat = new TestResultDefectStats()
                            {
                                TestResult = context.TestResult,
                                Code = 102,
                                ProbeValueId = boundProbeValue.ProbeValueId
                            };
                            ruleResultDefectStats.Add(defStat);
                        }

                        // Total counts every breach, including those whose defect item will not be
                        // stored.
                        defStat.Total++;

                        // Past the limit only the count grows: with a limit of 100 and 250 failing
                        // rows, Total is 250, Stored is 100 and 100 defect items exist. With a
                        // limit of 0, no defect is kept.
                        if (maxDefectsStoredByCode[102].HasValue &&
                            defStat.Total > maxDefectsStoredByCode[102].Value)
                        {
                            continue;
                        }


                        string errorMessage = "";
                        if (hasKeyColumns)
                        {
                            errorMessage =
                                $"The rule #{rule.TestRuleId} '{rule.Name}' was breached in the row with the key '{uniqueKey}'!";
                        }
                        else
                        {
                            errorMessage =
                                $"The rule #{rule.TestRuleId} '{rule.Name}' was breached in the row #{rowIndex + 1}!";
                        }


                        // Location pairs the probe's zero-based index in ProbeValues with the
                        // zero-based row index.
                        var defectItem = new TestResultDefect()
                        {
                            ProbeValueId = boundProbeValue.ProbeValueId,
                            TestResult = context.TestResult,
                            Location = new List<long> {probeIndex, rowIndex},
                            Key = uniqueKey,
                            Message = errorMessage,
                            Code = 102
                        };

                        // KEYVALUES stores the whole row as JSON of the form
                        // {"row":{"fields":[column names],"values":[cell values]}}, with fields
                        // and values in the same column order.
                        if (dataProtectionLevel == "KEYVALUES")
                        {
                            var jsonObject = new JObject
                            {
                                {
                                    "row", new JObject
                                    {
                                        {"fields", new JArray(dataRow.Table.Columns.OfType<DataColumn>().Select(c => JToken.FromObject(c.ColumnName)))},
                                        {"values", new JArray(dataRow.ItemArray.Select(val => JToken.FromObject(val)))}

                                    }
                                }
                            };

                            defectItem.DetailsJson = jsonObject.ToString();
                        }


                        ruleResultDefects.Add(defectItem);

                        // Stored counts the defects actually kept, so Total minus Stored is the
                        // number that were dropped.
                        defStat.Stored++;
                    }
                }
                else
                {
                    // A non-boolean return, including null, is not a breach but a script error.
                    // The exception leaves this method, and the outer evaluation turns it into an
                    // Error result for the whole test.
                    string errTypeMessage = "";
                    if (hasKeyColumns)
                    {
                        errTypeMessage =
                            $"The Script of rule #{rule.TestRuleId} returned an invalid type when processing it for the row with the key '{uniqueKey}'! It must return a boolean-value.";
                    }
                    else
                    {
                        errTypeMessage =
                            $"The Script of rule #{rule.TestRuleId} returned an invalid type when processing it for the row #{rowIndex + 1}!! It must return a boolean-value.";
                    }

                    throw new Exception(errTypeMessage);
                }
            }

            // The breach count comes from the code-102 stat's Total, not from the stored defects,
            // so fault tolerance sees every breach even when storage was limited.
            var errorStat = ruleResultDefectStats.FirstOrDefault(ds => ds.Code == 102);

            int defects = errorStat?.Total ?? 0;

            bool ruleBreachedTooMuch = false;

            // Any FaultToleranceType other than these two leaves ruleBreachedTooMuch false.
            switch (rule.FaultToleranceType)
            {
                case FaultToleranceType.AbsoluteRows:
                    // The comparison is strictly greater: a tolerance of 3 allows 3 breaches, and
                    // a 4th fails the rule.
                    ruleBreachedTooMuch = defects > rule.FaultTolerance;
                    break;
                case FaultToleranceType.RelativePercentage:
                    // Breaches as a percentage of rows: 5 breaches in 200 rows is 2.5, which fails
                    // a tolerance of 2 but passes 2.5. An empty table counts as 0%.
                    ruleBreachedTooMuch = (eachDataRow.Count > 0
                        ? (decimal) defects / (decimal) eachDataRow.Count * 100m
                        : 0m) > rule.FaultTolerance;
                    break;
            }

            string testRuleMessage = $"The rule #{rule.TestRuleId} '{rule.Name}' succeeded!";
            TestResultStatusEnum testStatus = TestResultStatusEnum.Success;
            
            if (ruleBreachedTooMuch)
            {
                testStatus = TestResultStatusEnum.Failed;
                testRuleMessage = $"The rule #{rule.TestRuleId} '{rule.Name}' was breached too many times!";
            }

            // MessageId -1 has no entry in MessageTranslations.
            var ruleEvaluationResult = new EvaluateTestResult()
            {
                Defects = ruleResultDefects,
                DefectStats = ruleResultDefectStats,
                Message = testRuleMessage,
                MessageId = -1,
                Status = testStatus
            };

            // Successrate is a fraction between 0 and 1, not a percentage: 200 rows with 5
            // breaches give 0.975, and an empty table gives 1.0. The status cast relies on Success
            // and Failed having the same numeric values in both enums.
            TestRuleResult testRuleResult = new TestRuleResult()
            {
                TestRule = rule,
                TestRuleId = rule.TestRuleId,
                CreatedAt = DateTime.UtcNow,
                Processed = eachDataRow.Count,
                Failures = defects,
                Succeeded = eachDataRow.Count - defects,
                Successrate = eachDataRow.Count > 0
                    ? ((decimal) eachDataRow.Count - (decimal) defects) / (decimal) eachDataRow.Count
                    : 1.0m,
                FaultTolerance = rule.FaultTolerance,
                FaultToleranceType = rule.FaultToleranceType,
                Defects = ruleResultDefects,
                DefectStats = ruleResultDefectStats,
                Status = (TestRuleResultStatus) testStatus
            };

            // Back-links each stored defect to its rule result. Both returned objects share this
            // same defect list instance.
            ruleResultDefects.ForEach(def => def.TestRuleResult = testRuleResult);

            return (ruleEvaluationResult, testRuleResult);
        }

        private async Task<EvaluateTestResult> processUnboundRuleAsync(TestContext context, TestRule rule, IScriptingManager scriptingManager, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Unbound TestRules are not implemented yet!");
        }

        /// <summary>
        /// Creates the globals object that scripts run against and wires each delegate to a helper
        /// in this class. All delegates capture one ExecutionOptionsBuilder, seeded from the
        /// caller's options. As a result, Configure, SetParameter and the FilterParameterList calls
        /// change what later query, command and GetParameterListItems calls see. The async helpers
        /// are waited on synchronously, so their exceptions surface wrapped in an
        /// AggregateException.
        /// </summary>
        private ProbeBoundScriptGlobals BuildGlobals(ILifetimeScope innerLifetimeScope, ExecutionOptions baseOptions, CancellationToken cancellationToken)
        {
            ProbeBoundScriptGlobals globals = new ProbeBoundScriptGlobals();

            ExecutionOptionsBuilder optionsBuilder = new ExecutionOptionsBuilder(baseOptions);

            // Lets a script change the shared options builder directly.
            globals.Configure = optionsAction =>
            {
                optionsAction.Invoke(optionsBuilder);
            };

            // Options are rebuilt on every call, so each query sees the parameters the script set
            // before it; 3600 is passed as the engine timeout.
            globals.QueryValue = (datasourceName, query) =>
            {
                ExecutionOptions executionOptions =
                    optionsBuilder.Build();

                Task<object> task =
                    queryValueAsync<object>(datasourceName, query,
                        executionOptions, innerLifetimeScope, 3600,
                        cancellationToken);

                return task.Result;
            };

            globals.QueryList = (datasourceName, query) =>
            {
                ExecutionOptions executionOptions =
                    optionsBuilder.Build();

                // queryListAsync takes the scope before the options, the reverse of
                // queryValueAsync's parameter order.
                Task<IList<object>> task = queryListAsync<object>(
                    datasourceName,
                    query, innerLifetimeScope, executionOptions, 3600, cancellationToken
                );

                return task.Result;
            };

            globals.QueryTable = (datasourceName, query) =>
            {
                ExecutionOptions executionOptions =
                    optionsBuilder.Build();

                Task<DataTable> task =
                    queryTableAsync(datasourceName, query, innerLifetimeScope, executionOptions, 3600,
                        cancellationToken);

                return task.Result;
            };

            globals.ExecuteCommand = (datasourceName, command) =>
            {
                ExecutionOptions executionOptions =
                    optionsBuilder.Build();

                Task task =
                    executeCommandAsync(datasourceName, command, innerLifetimeScope,
                        executionOptions, 3600, cancellationToken);

                // Blocks until the command finishes; a failure arrives as an AggregateException.
                task.Wait();
            };

            // Returns only the Body of the snippet found by this code.
            globals.GetSnippet = code =>
            {
                Task<string> task = getSnippetAsync(code, innerLifetimeScope);

                return task.Result;
            };

            // The parameter and filter helpers act on the shared optionsBuilder, so their effect
            // lasts for the rest of this rule's evaluation.
            globals.ReplacePlaceholder = (body, key, value) => { return replacePlaceholder(body, key, value, innerLifetimeScope); };
            globals.SetParameter = (name, value) => { setParameter(name, value, optionsBuilder, innerLifetimeScope); };
            globals.GetParameter = name => { return getParameter(name, optionsBuilder, innerLifetimeScope); };
            globals.GetParameterListItems = code => { return getParameterListItems(code, optionsBuilder, innerLifetimeScope); };
            globals.FilterParameterListById = (code, id) => { filterParameterListById(code, id, optionsBuilder, innerLifetimeScope); };
            globals.FilterParameterListByIds = (code, ids) => { filterParameterListByIds(code, ids, optionsBuilder, innerLifetimeScope); };
            globals.FilterParameterListByFieldValue = (code, field, value) =>
            {
                filterParameterListByFieldValue(code, field, value, optionsBuilder, innerLifetimeScope);
            };

            globals.FilterParameterListByFieldValues = (code, field, values) =>
            {
                filterParameterListByFieldValues(code, field, values, optionsBuilder, innerLifetimeScope);
            };

            // Script log calls go to this method's logger, with the script's text used as the
            // message template.
            globals.LogDebug = message => logger.Debug(message);
            globals.LogInfo = message => logger.Information(message);
            globals.LogWarning = message => logger.Warning(message);
            globals.LogError = (exception, message) => logger.Error(exception, message);

            return globals;
        }


        /// <summary>
        /// The four data helpers share one flow: validate the arguments, load the datasource by
        /// name, check its licence, fill the query placeholders for its dialect, pick a query
        /// engine and run the query. Each call begins its own child scope, so the services it
        /// resolves are disposed after the call. Errors are logged and rethrown.
        /// </summary>
        private async Task<TResult> queryValueAsync<TResult>(string datasourceName, string query,
            ExecutionOptions options, ILifetimeScope currentLifetimeScope, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {

            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                ITestService testService = innerLifetimeScope.Resolve<ITestService>();
                IDatasourceService datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    // Empty strings are rejected the same way as null.
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException("datasourceName");
                    }

                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException("query");
                    }

                    Datasource dataSource = await datasourceService
                        .GetDatasourceByNameAsync(datasourceName, true);

                    // The licence check runs before any query text is built or sent.
                    datasourceService.CheckDatasourceLicense(dataSource.Type, true);

                    // Placeholders are filled by the code provider for the datasource's dialect,
                    // so the same rule query can target datasources with different dialects.
                    string myQuery = applyQueryParameters(query, (DialectType) dataSource.DialectId, options.Parameters, innerLifetimeScope);

                    // The engine is chosen from the datasource and the query text before
                    // substitution; the substituted text is what gets run.
                    IQueryEngine queryEngine =
                        innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(dataSource, query);

                    var result =
                        await queryEngine.QueryValueAsync<TResult>(dataSource, myQuery, timeout, cancellationToken);

                    // Unwraps the engine's result object to its Result.
                    return result.Result;
                }
                catch (Exception ex)
                {
                    // Logged here and rethrown; the script-side delegate then sees it inside an
                    // AggregateException.
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }

            }
        }

        /// <summary>
        /// Same flow as queryValueAsync, returning a list of values.
        /// </summary>
        private async Task<IList<TResult>> queryListAsync<TResult>(string datasourceName, string query,
            ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                ITestService testService = innerLifetimeScope.Resolve<ITestService>();
                IDatasourceService datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException("datasourceName");
                    }

                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException("query");
                    }

                    Datasource dataSource = await datasourceService
                        .GetDatasourceByNameAsync(datasourceName, true);

                    datasourceService.CheckDatasourceLicense(dataSource.Type, true);

                    string myQuery = applyQueryParameters(query, (DialectType) dataSource.DialectId, options.Parameters, innerLifetimeScope);

                    IQueryEngine queryEngine =
                        innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(dataSource, query);

                    var result =
                        await queryEngine.QueryListAsync<TResult>(dataSource, myQuery, timeout, cancellationToken);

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
        /// Same flow as queryValueAsync, returning the whole result as a DataTable.
        /// </summary>
        private async Task<DataTable> queryTableAsync(string datasourceName, string query, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                ITestService testService = innerLifetimeScope.Resolve<ITestService>();
                IDatasourceService datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException("datasourceName");
                    }

                    if (string.IsNullOrEmpty(query))
                    {
                        throw new ArgumentNullException("query");
                    }

                    Datasource dataSource = await datasourceService
                        .GetDatasourceByNameAsync(datasourceName, true);

                    datasourceService.CheckDatasourceLicense(dataSource.Type, true);

                    string myQuery = applyQueryParameters(query, (DialectType)dataSource.DialectId, options.Parameters, innerLifetimeScope);

                    IQueryEngine queryEngine =
                        innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(dataSource, query);

                    var result =
                        await queryEngine.QueryTableAsync(dataSource, myQuery, timeout, cancellationToken);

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
        /// Same flow as queryValueAsync for a command, with nothing returned once it completes.
        /// </summary>
        private async Task executeCommandAsync(string datasourceName, string command, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                ITestService testService = innerLifetimeScope.Resolve<ITestService>();
                IDatasourceService datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    if (string.IsNullOrEmpty(datasourceName))
                    {
                        throw new ArgumentNullException("datasourceName");
                    }

                    if (string.IsNullOrEmpty(command))
                    {
                        throw new ArgumentNullException("command");
                    }

                    Datasource dataSource = await datasourceService
                        .GetDatasourceByNameAsync(datasourceName, true);

                    datasourceService.CheckDatasourceLicense(dataSource.Type, true);

                    string myCommand = applyQueryParameters(command, (DialectType)dataSource.DialectId, options.Parameters, innerLifetimeScope);

                    IQueryEngine queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(
                        dataSource,
                        command);

                    await queryEngine.ExecuteCommandAsync(dataSource, myCommand, timeout, cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the Command.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads a snippet by code and returns its body; the child scope and the services resolved
        /// in it are disposed after the lookup.
        /// </summary>
        private async Task<string> getSnippetAsync(string code, ILifetimeScope currentLifetimeScope)
        {
            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                ISnippetManager snippetManager = innerLifetimeScope.Resolve<ISnippetManager>();

                Domain.Snippet snippet = await snippetManager.GetSnippetByCodeAsync(code, true);

                return snippet.Body;
            }
        }

        /// <summary>
        /// Replaces every occurrence of '{{key}}' with value.ToString(): body 'WHERE id = {{id}}',
        /// key 'id' and value 7 give 'WHERE id = 7'. The match is exact, so '{{ id }}' with spaces
        /// is left alone. Unlike applyQueryParameters, the value gets no dialect formatting.
        /// </summary>
        private string replacePlaceholder(string body, string key, object value, ILifetimeScope currentLifetimeScope)
        {
            string keyWithBraces = "{{" + key + "}}";

            body = body.Replace(keyWithBraces, value.ToString());

            return body;
        }

        /// <summary>
        /// Reads from the shared builder, so it returns values that SetParameter set earlier during
        /// the same rule.
        /// </summary>
        private object getParameter(string name, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            return optionsBuilder.GetParameter(name);
        }

        /// <summary>
        /// Values set here reach later queries through options.Parameters and their {{...}}
        /// placeholders.
        /// </summary>
        private void setParameter(string name, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameter(name, value);
        }


        /// <summary>
        /// Builds the current options to read any filter registered for this list code. At most one
        /// filter, the one stored under the code, is passed on.
        /// </summary>
        private async Task<IList<Domain.ParameterListItem>> getParameterListItemsAsync(string code,
            ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            ExecutionOptions options = optionsBuilder.Build();

            List<ParameterListFilter> filters = new List<ParameterListFilter>();

            if (options.ParameterListFilters.ContainsKey(code))
            {
                ParameterListFilter paramListFilter = options.ParameterListFilters[code];
                filters.Add(paramListFilter);
            }

            using (ILifetimeScope innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                IParameterListManager parameterListManager =
                       innerLifetimeScope.Resolve<IParameterListManager>();

                // The list is found by code, and its items are then filtered by that list's id.
                Domain.ParameterList parameterList =
                    await parameterListManager.GetParameterListByCodeAsync(code, true);

                IList<Domain.ParameterListItem> items =
                    await parameterListManager.GetParameterListItemsFilteredAsync(parameterList.ParameterListId,
                        filters);

                return items;
            }
        }

        /// <summary>
        /// Blocking wrapper for the synchronous script delegate.
        /// </summary>
        private IList<Domain.ParameterListItem> getParameterListItems(string code,
            ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            Task<IList<Domain.ParameterListItem>> task = getParameterListItemsAsync(code, optionsBuilder, currentLifetimeScope);
            return task.Result;
        }

        /// <summary>
        /// Filters the list by item id, using the field name '__id'.
        /// </summary>
        private void filterParameterListById(string code, long id, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, "__id", id);
        }

        /// <summary>
        /// Boxes each id into an object list, the form the multi-value filter call takes.
        /// </summary>
        private void filterParameterListByIds(string code, long[] ids, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            List<object> idsList = new List<object>();
            foreach (long myId in ids)
            {
                idsList.Add(myId);
            }

            optionsBuilder.SetParameterListFilterWithValues(code, "__id", idsList);
        }

        private void filterParameterListByFieldValue(string code, string field, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, field, value);
        }

        /// <summary>
        /// Same as the single-value variant, but any of the given values is accepted.
        /// </summary>
        private void filterParameterListByFieldValues(string code, string field, object[] values, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            List<object> valuesList = values.ToList();
            optionsBuilder.SetParameterListFilterWithValues(code, field, valuesList);
        }

        /// <summary>
        /// Filters all query paramters that have the format {{ ParamName: Default Value as "myDataType" }} and replace their values.
        /// </summary>
        /// <param name="query">The query that shall be filtered.</param>
        /// <param name="dialect">The query-dialect to be compatible with.</param>
        /// <param name="parameters">The parameters that shall be inserted in the query.</param>
        private string applyQueryParameters(string query, DialectType dialect, Dictionary<string, object> parameters, ILifetimeScope currentLifetimeScope)
        {
            // Any failure, such as an unknown type name or a missing parameter with no default, is
            // rethrown wrapped in an exception with a generic message; the cause is in
            // InnerException.
            try
            {
                // Resolved by dialect; the dialect's provider decides how strings, dates,
                // date-times and object names are written.
                ICodeProvider codeProvider = currentLifetimeScope.ResolveKeyed<ICodeProvider>(dialect);

                //default parameter format: {{ ParamName: Default Value as "myDataType" }}

                //match all query-params
                string paramPattern = @"{{\s*([^}]+)\s*}}";
                // Placeholders are handled one at a time, rescanning the updated query after each
                // replacement until no '{{...}}' match remains.
                var pattern = new Regex(paramPattern, RegexOptions.Compiled);

                var mc = pattern.Match(query);

                while (mc.Success)
                {
                    //there might be parameters like "{{ Column As String }}". We want to have the parts "Column" and "As String"
                    //whereas the " As String" part if optional
                    string[] parts = Regex.Matches(mc.Groups[0].Value.Trim().Replace("{{", "").Replace("}}", ""), "([^:]*\"[^\"]+\"[^:]*)|\\w+").Cast<Match>().Select(m => m.Value).ToArray();

                    // For '{{Year:2009}}' the parts are 'Year' and '2009'. For
                    // '{{From:"2020-01-31" as date}}' they are 'From' and '"2020-01-31" as date',
                    // because a quoted value keeps its trailing text in one part.
                    string paramName = parts[0].Trim();

                    string defaultValue = String.Empty;

                    // Parameter names match without regard to case, so '{{year}}' finds a
                    // parameter named 'Year'.
                    object parameterKey = parameters != null
                        ? parameters.Keys.FirstOrDefault(key => key.ToUpper().Equals(paramName.ToUpper()))
                        : null;

                    if (parameterKey != null)
                    {
                        var parameterValue = parameters[(string) parameterKey];
                        // A supplied string is formatted by the placeholder's declared type;
                        // without a type, it becomes a dialect string literal.
                        if (parameterValue is string)
                        {

                            if (parts.Length >= 2)
                            {
                                // When passing a string, we need to respect the optionally passed type.
                                // Otherwise we will wrap the string to single quotes
                                string typeDeclaration = parts[1];
                                // Type names are read without regard to case. An optional
                                // '(culture)' suffix, e.g. 'as date(de-DE)', selects the culture
                                // used to parse dates; the default is en-US.
                                if (typeDeclaration.ToLower().Contains(" as "))
                                {
                                    string typeName = typeDeclaration.ToLower().Split(new[] {" as "},
                                        StringSplitOptions.None)[1];
                                    string typeOpt = String.Empty;
                                    if (typeName.Contains("("))
                                    {
                                        typeOpt = typeName.Substring(typeName.IndexOf("(") + 1)
                                            .Replace(")", "");

                                        typeName = typeName.Substring(0, typeName.IndexOf("(")).ToUpper();
                                    }
                                    else
                                    {
                                        typeName = typeName.ToUpper();
                                    }

                                    //compare-type defintion can look like this:
                                    switch (typeName)
                                    {
                                        // PLAINTEXT inserts the value exactly as it is, without
                                        // provider formatting.
                                        case "PLAINTEXT":
                                            defaultValue = parameterValue.ToString();
                                            break;
                                        case "DATE":
                                            defaultValue = codeProvider.FormatDate(DateTime.Parse((string) parameterValue, CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeOpt) ? "en-US" : typeOpt)));
                                            break;
                                        case "DATETIME":
                                            defaultValue = codeProvider.FormatDateTime(DateTime.Parse((string) parameterValue, CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeOpt) ? "en-US" : typeOpt)));
                                            break;
                                        case "STRING":
                                            defaultValue = codeProvider.FormatString(parameterValue.ToString());
                                            break;
                                        case "OBJECTNAME":
                                            defaultValue = codeProvider.FormatObjectName(parameterValue.ToString());
                                            break;
                                        // An unknown type name aborts the substitution of the
                                        // whole query.
                                        default:
                                            throw new NotImplementedException("The datatype '" + typeName +
                                                                              "' is not implemented yet!");
                                    }
                                }
                                else
                                {
                                    defaultValue = codeProvider.FormatString(parameterValue.ToString());
                                }
                            }
                            else
                            {
                                // the type-name is optional, just wrap with a single quote!
                                defaultValue = codeProvider.FormatString(parameterValue.ToString());
                            }
                        }
                        else if (parameterValue.IsNumber())
                        {
                            // Numbers are inserted unquoted, as their ToString text.
                            defaultValue = parameterValue.ToString();
                        }
                        else if (parameterValue is DateTime)
                        {
                            // A DateTime value is formatted as a date-time by the dialect,
                            // whatever type the placeholder declares.
                            defaultValue = codeProvider.FormatDateTime((DateTime) parameterValue);
                        }
                        else
                        {
                            // cannot serialize the value of the given parameter ...
                            throw new NotImplementedException();
                        }
                    }
                    else
                    {
                        // With no supplied parameter, the placeholder's own default after ':' is
                        // used; without one, substitution fails.
                        if (parts.Length >= 2)
                        {
                            //the first part is the default-value, the second part the datatype
                            defaultValue = parts[1];

                            // A default without ' as ' is inserted exactly as written:
                            // '{{Year:2009}}' becomes 2009.
                            if (defaultValue.ToLower().Contains(" as "))
                            {

                                // The split ignores case, so 'AS' and 'As' also work, and the
                                // culture suffix keeps its original case.
                                string[] subparts = Regex.Split(defaultValue, " as ", RegexOptions.IgnoreCase);
                                defaultValue = subparts[0].Trim();
                                string typeName = subparts[1];
                                string typeOpt = String.Empty;
                                if (typeName.Contains("("))
                                {
                                    typeOpt = typeName.Substring(typeName.IndexOf("(") + 1)
                                        .Replace(")", "");

                                    typeName = typeName.Substring(0, typeName.IndexOf("(")).ToUpper();
                                }
                                else
                                {
                                    typeName = typeName.ToUpper();
                                }

                                //compare-type defintion can look like this:
                                switch (typeName)
                                {
                                    case "PLAINTEXT":
                                        // Surrounding double quotes are stripped from the default
                                        // in every typed case before it is formatted.
                                        if (defaultValue.StartsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(1);
                                        }

                                        if (defaultValue.EndsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(0, defaultValue.Length - 1);
                                        }
                                            break;
                                        case "DATE":
                                            if (defaultValue.StartsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(1);
                                        }

                                        if (defaultValue.EndsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(0, defaultValue.Length - 1);
                                        }

                                        // The culture in parentheses governs parsing:
                                        // '{{From:"31.01.2020" as date(de-DE)}}' parses with
                                        // German rules, and the provider then writes the dialect's
                                        // date literal.
                                        CultureInfo cultureInfo = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeOpt) ? "en-US" : typeOpt);
                                        DateTime dateValue = DateTime.Parse(defaultValue, cultureInfo); 
                                        defaultValue = codeProvider.FormatDate(dateValue);
                                        break;
                                    case "DATETIME":

                                        if (defaultValue.StartsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(1);
                                        }

                                        if (defaultValue.EndsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(0, defaultValue.Length - 1);
                                        }

                                        CultureInfo cultureInfo2 = CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeOpt) ? "en-US" : typeOpt);
                                        DateTime dateTimeValue = DateTime.Parse(defaultValue, cultureInfo2);
                                        defaultValue = codeProvider.FormatDateTime(dateTimeValue);
                                        break;
                                    case "STRING":
                                        if (defaultValue.StartsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(1);
                                        }

                                        if (defaultValue.EndsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(0, defaultValue.Length - 1);
                                        }
                                        defaultValue = codeProvider.FormatString(defaultValue);
                                        break;
                                    case "OBJECTNAME":
                                        if (defaultValue.StartsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(1);
                                        }

                                        if (defaultValue.EndsWith("\""))
                                        {
                                            defaultValue = defaultValue.Substring(0, defaultValue.Length - 1);
                                        }
                                        defaultValue = codeProvider.FormatObjectName(defaultValue);
                                        break;
                                    default:
                                        throw new NotImplementedException("The datatype '" + typeName +
                                                                          "' is not implemented yet!");
                                }
                            }

                        }
                        else
                        {
                            //the query-parameter could not be initialized by the parameter value,
                            //neither the default value is present. Throw exception with hint what went wrong

                            throw new Exception("Parameter '" + paramName +
                                                "': You either need to pass a parameter-value from the control-script or to define a default parameter-value using the syntax 'WHERE MyColumn={{" +
                                                paramName + ":2009}}' within the query!");
                        }
                    }

                    //replace parameter-value in original query
                    query = query.Substring(0, mc.Index) + defaultValue + query.Substring(mc.Index + mc.Length);


                    // Matching restarts from the beginning of the updated query, so placeholders
                    // are filled left to right.
                    mc = pattern.Match(query);
                }


                return query;
            }
            catch (Exception exception)
            {
                throw new Exception("An error occured while applying query parameters!", exception);
            }
        }

        /// <summary>
        /// Wraps a scalar probe value into a table with one column named 'Value' and one row, so
        /// scalar probes go through the same per-row loop as tables. The first set value decides
        /// the column type: ValueBoolean, then ValueDateTime, then ValueNumeric, then a non-empty
        /// ValueString. If none is set, the column is a string column with an empty cell.
        /// </summary>
        private static DataTable buildDataTableFromScalarProbeValue(BrameLia.Server.Domain.ProbeValue boundProbeValue)
        {
            // Wrap scalar probe-value into a datatable. All data-types available should be probed!

            DataTable dataTable;

            Type type = typeof(string);
            object value = null;

            if (boundProbeValue.ValueBoolean != null)
            {
                type = typeof(bool);
                value = boundProbeValue.ValueBoolean;
            }
            else if (boundProbeValue.ValueDateTime != null)
            {
                type = typeof(DateTime);
                value = boundProbeValue.ValueDateTime;
            }
            else if (boundProbeValue.ValueNumeric != null)
            {
                // Numeric probe values always become decimal columns.
                type = typeof(decimal);
                value = boundProbeValue.ValueNumeric;
            }
            else if (!string.IsNullOrEmpty(boundProbeValue.ValueString))
            {
                type = typeof(string);
                value = boundProbeValue.ValueString;
            }

            dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn("Value", type));
            dataTable.Rows.Add(new object[] {value});

            return dataTable;
        }

        /// <summary>
        /// Finds the stored test parameter for one of this method's parameter definitions. The name
        /// is mapped to the definition's Guid, ignoring case, and the Guid is matched against
        /// MethodParameterId in testResult.Test.Parameters. Returns null when the test has no value
        /// for it, and throws NotExistsException when no definition has that name.
        /// </summary>
        private TestParameter getParameterOfContext(TestResult testResult, string uniqueName)
        {
            var methodParameterId = ParameterDefinitions
                .FirstOrDefault(pd => pd.UniqueName.Equals(uniqueName, StringComparison.InvariantCultureIgnoreCase))?.Id;

            if (methodParameterId == null ||
                methodParameterId == Guid.Empty)
            {
                throw new NotExistsException();
            }

            var testParameter =
                testResult.Test.Parameters.FirstOrDefault(p => p.MethodParameterId.Equals(methodParameterId));

            return testParameter;
        }
    }
}
