/*
 * Stores C# script methods through the EF Core DomainContext and compiles user scripts with Roslyn
 * so that errors are reported before anything runs. It also prepares the globals object that alert
 * scripts execute against. Every validation path builds one source text: the script under test
 * comes first, followed by the body of each non-deleted stored script method. Imports are merged
 * from the defaults, each method's comma-separated Imports and any list the caller supplies.
 * Creating or updating a method parses its name from the first method declaration, compiles it
 * against the other stored methods, checks the name is unique and only then saves. For alert
 * scripts, all delegates on the globals share one ExecutionOptionsBuilder, so parameters and list
 * filters the script sets are read back by later datasource queries, where applyQueryParameters
 * fills the {{name}} placeholders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Script;
using VELVERO.BrameLia.Server.Engine.Datasources;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Methods.Implementations.TestRules;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json.Linq;

using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    /// <summary>
    /// Implements IScriptingManager on top of the single DomainContext it is given; the synchronous
    /// attach helper reads that context by blocking on its async query.
    /// </summary>
    public class ScriptingManager : IScriptingManager
    {
        /// <summary>
        /// Receives the Verbose compile-error entries and the errors from the datasource query
        /// helpers; the Log delegates on alert globals write to a logger resolved from the lifetime
        /// scope instead.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// Source of ScriptMethods; lookups, creation, soft deletion and updates all go through and
        /// save on this context.
        /// </summary>
        private readonly DomainContext domainContext;

        public ScriptingManager(ILogger logger, DomainContext domainContext)
        {
            this.logger = logger;
            this.domainContext = domainContext;
        }



        #region IScriptingManager Members

        /// <summary>
        /// The namespaces every validation starts from; the getter builds a new list on each read,
        /// so a caller that adds to the returned list does not change what later reads return.
        /// </summary>
        public List<string> DefaultImports => new List<string> { "System", "System.Collections", "System.Collections.Generic", "System.Data", "System.Linq", "System.Threading.Tasks" };

        /// <summary>
        /// Soft-deleted rows count as missing: with throwOnError true a NotExistsException is
        /// thrown, otherwise null is returned.
        /// </summary>
        public async Task<ScriptMethod> GetScriptMethodByIdAsync(Int32 scriptMethodId, Boolean throwOnError = true)
        {
            var scriptMethod = await this.domainContext.ScriptMethods.FirstOrDefaultAsync(sm => sm.ScriptMethodId.Equals(scriptMethodId) && !sm.IsDeleted);
            if (scriptMethod == null && throwOnError)
                throw new NotExistsException($"A scriptmethod with the ID {scriptMethodId} doesn't exist!");

            return scriptMethod;
        }

        /// <summary>
        /// Compares names without regard to letter case by lowering both sides, and skips
        /// soft-deleted rows; with throwOnError false a missing name yields null.
        /// </summary>
        public async Task<ScriptMethod> GetScriptMethodByNameAsync(String name, Boolean throwOnError = true)
        {
            var scriptMethod = await this.domainContext.ScriptMethods.FirstOrDefaultAsync(sm => sm.Name.ToLower() == name.ToLower() && !sm.IsDeleted);
            if (scriptMethod == null && throwOnError)
                throw new NotExistsException($"A scriptmethod with the name '{name}' doesn't exist!");

            return scriptMethod;
        }

        /// <summary>
        /// Same case-insensitive, non-deleted lookup as by name, keyed on GlobalId.
        /// </summary>
        public async Task<ScriptMethod> GetScriptMethodByGlobalIdAsync(String globalId, Boolean throwOnError = true)
        {
            var scriptMethod = await this.domainContext.ScriptMethods.FirstOrDefaultAsync(sm => sm.GlobalId.ToLower() == globalId.ToLower() && !sm.IsDeleted);
            if (scriptMethod == null && throwOnError)
                throw new NotExistsException($"A scriptmethod with the global ID '{globalId}' doesn't exist!");

            return scriptMethod;
        }

        /// <summary>
        /// Returns non-deleted methods in the order the database yields them; their bodies are
        /// appended to scripts in this order.
        /// </summary>
        public async Task<List<ScriptMethod>> GetAllScriptMethodsAsync()
        {
            return await this.domainContext.ScriptMethods.Where(sm => !sm.IsDeleted).ToListAsync();
        }

        /// <summary>
        /// Passing a null global id makes the overload below skip its global-id uniqueness check.
        /// </summary>
        public Task<ScriptMethod> CreateScriptMethodAsync(String description, String imports, String body)
        {
            return this.CreateScriptMethodAsync(null, description, imports, body);
        }

        /// <summary>
        /// The steps run in a fixed order: the name is parsed from the body, the method is compiled
        /// against the stored methods, the name and the global id are checked for duplicates, and
        /// only after all of these pass is the row added and saved. Any failure throws before
        /// anything is written.
        /// </summary>
        public async Task<ScriptMethod> CreateScriptMethodAsync(String globalId, String description, String imports, String body)
        {
            // For a body such as "int Add(int a, int b) => a + b;" the name becomes "Add"; a body
            // without a method declaration throws NotExistsException here.
            var name = await this.ParseScriptMethodNameFromBodyAsync(body);
            var scriptMethod = new ScriptMethod { GlobalId = globalId, Name = name, Description = description, Imports = imports, Body = body, CreatedAt = DateTime.UtcNow, IsDeleted = false };
            // The new entity is not in the database yet, so its body is compiled together with
            // every stored method; declaring a method with the same signature as a stored one
            // fails to compile here.
            await this.ValidateScriptMethodAsync(scriptMethod);

            // The name check ignores letter case and soft-deleted rows, so the name of a deleted
            // method can be reused.
            if (await this.domainContext.ScriptMethods.AnyAsync(sm => sm.Name.ToLower() == name.ToLower() && !sm.IsDeleted))
                throw new AlreadyExistsException($"Another scriptmethod with the name '{name}' already exists!");

            if (!String.IsNullOrWhiteSpace(globalId))
            {
                // Unlike the name check, this query has no IsDeleted filter, so a global id stays
                // taken after its method is soft deleted; rows with a blank GlobalId are filtered
                // out first.
                if (await this.domainContext.ScriptMethods.Where(sm => !String.IsNullOrWhiteSpace(sm.GlobalId)).AnyAsync(sm => sm.GlobalId.ToLower() == globalId.ToLower()))
                    throw new AlreadyExistsException($"Another scriptmethod with the globalId '{globalId}' already exists!");
            }

            this.domainContext.ScriptMethods.Add(scriptMethod);
            await this.domainContext.SaveChangesAsync();

            return scriptMethod;
        }

        /// <summary>
        /// Soft delete: the row stays in place with DeletedAt stamped in UTC. An unknown or already
        /// deleted id throws NotExistsException from the lookup.
        /// </summary>
        public async Task DeleteScriptMethodAsync(Int32 scriptMethodId)
        {
            var scriptMethod = await this.GetScriptMethodByIdAsync(scriptMethodId);
            scriptMethod.DeletedAt = DateTime.UtcNow;
            scriptMethod.IsDeleted = true;
            await this.domainContext.SaveChangesAsync();
        }

        /// <summary>
        /// The loaded entity is tracked by the context, so assigning its properties and calling
        /// SaveChangesAsync is enough to persist the change.
        /// </summary>
        public async Task<ScriptMethod> UpdateScriptMethodAsync(Int32 scriptMethodId, String description, String imports, String body)
        {
            var scriptMethod = await this.GetScriptMethodByIdAsync(scriptMethodId);

            // The name is derived again from the new body, so renaming the method inside the body
            // renames the record.
            var name = await this.ParseScriptMethodNameFromBodyAsync(body);

            scriptMethod.Name = name;
            scriptMethod.Description = description;
            scriptMethod.Body = body;
            scriptMethod.Imports = imports;

            // Validation excludes this method's own id, so the stored old body is not appended
            // next to the new one, which would declare the same method twice.
            await this.ValidateScriptMethodAsync(scriptMethod);

            // The duplicate check skips this row, so saving a method under its unchanged name
            // passes.
            if (await this.domainContext.ScriptMethods.AnyAsync(sm => sm.Name.ToLower() == name.ToLower() && sm.ScriptMethodId != scriptMethodId && !sm.IsDeleted))
                throw new AlreadyExistsException($"Another scriptmethod with the name '{name}' already exists!");

            await this.domainContext.SaveChangesAsync();

            return scriptMethod;
        }

        /// <summary>
        /// Compiles the suite control script with ExecuteSuiteScriptGlobals as the globals type, so
        /// the script can use that type's members as if they were in scope; nothing is executed.
        /// The synchronous compile runs inside Task.Factory.StartNew, and its exceptions surface
        /// when the returned task is awaited.
        /// </summary>
        public Task ValidateSuiteControlScriptAsync(String controlScript, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                // A ScriptCompilationException is rethrown unchanged. Any other failure, such as a
                // database error while reading the script methods, is wrapped in a general
                // Exception that keeps the original as its inner exception.
                try
                {
                    // An empty list tells the attach helper to start from DefaultImports.
                    var usedImports = new List<String>();
                    var scriptWithScriptMethods = this.AttachScriptMethodsToControlScript(controlScript, ref usedImports);

                    // Referencing the assembly of Startup and the assembly of DomainContext lets
                    // scripts use types from both.
                    var options = ScriptOptions.Default.WithImports(usedImports).WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);
                    var script = CSharpScript.Create<Object>(scriptWithScriptMethods, options, typeof(ExecuteSuiteScriptGlobals));
                    // Warnings and hidden diagnostics are dropped; only errors make validation
                    // fail.
                    var errors = script.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                    if (errors.Count > 0)
                    {
                        // Each error message is logged at Verbose level before the exception
                        // carrying the full diagnostic list is thrown.
                        errors.ForEach(error => this.logger.Verbose("Script-Validation-Error: {Message}", error.GetMessage()));
                        throw new ScriptCompilationException("Cannot execute the Suite-ControlScript because there are script errors that need to be fixed.", errors);
                    }
                }
                catch (ScriptCompilationException) { throw; }
                catch (Exception ex) { throw new Exception("An unexpected exception occured while validating the control-script of the suite!", ex); }
            });
        }

        /// <summary>
        /// Same steps and error handling as the suite validation, but compiled against
        /// ExecuteTestScriptGlobals, so the script is checked against the members a test script can
        /// see.
        /// </summary>
        public Task ValidateTestControlScriptAsync(String controlScript, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var usedImports = new List<String>();
                    var scriptWithScriptMethods = this.AttachScriptMethodsToControlScript(controlScript, ref usedImports);

                    var options = ScriptOptions.Default.WithImports(usedImports).WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);
                    var script = CSharpScript.Create<Object>(scriptWithScriptMethods, options, typeof(ExecuteTestScriptGlobals));
                    var errors = script.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                    if (errors.Count > 0)
                    {
                        errors.ForEach(error => this.logger.Verbose("Script-Validation-Error: {Message}", error.GetMessage()));
                        throw new ScriptCompilationException("Cannot execute the Test-ControlScript because there are script errors that need to be fixed.", errors);
                    }
                }
                catch (ScriptCompilationException) { throw; }
                catch (Exception ex) { throw new Exception("An unexpected exception occured while validating the control-script of the test!", ex); }
            });
        }

        /// <summary>
        /// Public entry point that appends every non-deleted script method. The imports list is
        /// passed by ref because the helper replaces it with a new list rather than adding to it.
        /// </summary>
        public string AttachScriptMethodsToControlScript(String controlScript, ref List<String> imports)
        {
            return this.attachScriptMethodsToControlScript(controlScript, new List<int>(), ref imports);
        }
        /// <summary>
        /// Builds the full script text. Example: controlScript "return Add(1, 2);", one stored
        /// method with Body "int Add(int a, int b) =&gt; a + b;" and Imports "System.Text,
        /// System.IO", and an empty imports list. These give "return Add(1, 2);" followed by two
        /// line breaks and the body, with imports [System.Text, System.IO, System,
        /// System.Collections, ...], the method's namespaces first.
        /// </summary>
        private string attachScriptMethodsToControlScript(String controlScript, List<int> excludeScriptMethodIds, ref List<String> imports)
        {
            // Only a null or empty list is replaced by the defaults; a non-empty list from the
            // caller is kept and extended without the defaults being added.
            if (imports == null || imports.Count == 0)
                imports = new List<String>(this.DefaultImports);

            // Blocks on the async query because this helper is synchronous and is called from
            // inside the validation tasks.
            var scriptMethods = this.GetAllScriptMethodsAsync().Result;
            var scriptMethodsString = string.Empty;

            foreach (var scriptMethod in scriptMethods)
            {
                // ValidateScriptMethodAsync uses this to leave out the stored version of the
                // method being validated.
                if (excludeScriptMethodIds.Contains(scriptMethod.ScriptMethodId))
                    continue;

                // Each body is preceded by two line breaks, so it starts on its own line after the
                // previous code.
                scriptMethodsString += $"{Environment.NewLine}{Environment.NewLine}{scriptMethod.Body}";
                // Method imports are split on commas only, then trimmed, with empty entries
                // dropped. Union places the new names before the existing ones and removes
                // duplicates, so a namespace shared by several methods appears once.
                if (!String.IsNullOrEmpty(scriptMethod.Imports))
                    imports = scriptMethod.Imports.Split(',').Where(token => !String.IsNullOrEmpty(token)).Select(token => token.Trim()).Where(token => !String.IsNullOrEmpty(token)).Union(imports).Distinct().ToList();
            }

            // The control script comes first and the method bodies follow, so the script's own
            // statements lead the compiled text.
            return controlScript + scriptMethodsString;
        }

        /// <summary>
        /// Compiles a script method's body against ExecuteTestScriptGlobals, using the method's own
        /// imports plus the defaults and appending all other stored methods; compile errors raise
        /// ScriptCompilationException.
        /// </summary>
        public Task ValidateScriptMethodAsync(ScriptMethod scriptMethod, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // With defaults applied the merged list is never empty, so the attach helper
                    // keeps it and adds the other methods' imports instead of resetting it.
                    var imports = this.MergeImports(scriptMethod.Imports);
                    // The method's own id is excluded, so its previously stored body is not
                    // compiled beside the body being checked.
                    var scriptWithScriptMethods = this.attachScriptMethodsToControlScript(scriptMethod.Body, new List<int> { scriptMethod.ScriptMethodId }, ref imports);

                    var options = ScriptOptions.Default.WithImports(imports).WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);
                    var script = CSharpScript.Create<Object>(scriptWithScriptMethods, options, typeof(ExecuteTestScriptGlobals));
                    var errors = script.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                    if (errors.Count > 0)
                    {
                        errors.ForEach(error => this.logger.Verbose("Script-Validation-Error: {Message}", error.GetMessage()));
                        throw new ScriptCompilationException("The validation of the scriptmethod failed because there are script errors that need to be fixed.", errors);
                    }
                }
                catch (ScriptCompilationException) { throw; }
                catch (Exception ex) { throw new Exception("An unexpected exception occured while validating the scriptmethod!", ex); }
            });
        }
        /// <summary>
        /// Turns free-form imports text into a list of namespaces. Example: "using
        /// System.Text;\r\nusing System.IO;" becomes " System.Text, System.IO" once "using" and ";"
        /// are removed and line breaks become commas. Splitting and trimming then give
        /// [System.Text, System.IO], which are placed before the previous imports and the defaults,
        /// with duplicates removed.
        /// </summary>
        public List<String> MergeImports(String imports, List<string> previousImports = null, Boolean applyDefaultImports = true)
        {

            var usedImports = new List<String>();
            // Previous imports come first in the accumulated list, then the defaults.
            if (previousImports != null)
                usedImports = usedImports.Union(previousImports).Distinct().ToList();

            if (applyDefaultImports)
                usedImports = usedImports.Union(this.DefaultImports).Distinct().ToList();

            // Null, empty or whitespace-only text leaves only the previous and default imports.
            if (!String.IsNullOrWhiteSpace(imports))
            {
                imports = imports.Trim();
                // Removes the using keyword in any letter case, so lines written as using
                // directives reduce to namespace names.
                imports = System.Text.RegularExpressions.Regex.Replace(imports, "using", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                imports = System.Text.RegularExpressions.Regex.Replace(imports, ";", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // CRLF is replaced before a lone CR or LF, so one Windows line break becomes one
                // comma rather than two.
                imports = imports.Replace("\r\n", ",");
                imports = imports.Replace("\r", ",");
                imports = imports.Replace("\n", ",");

                // Tokens are trimmed and empty ones removed; the new namespaces lead the result.
                usedImports = imports.Split(',').Where(token => !String.IsNullOrEmpty(token)).Select(token => token.Trim()).Where(token => !String.IsNullOrEmpty(token)).Union(usedImports).Distinct().ToList();
            }

            return usedImports;
        }

        /// <summary>
        /// Parses the body as script code and returns the identifier of the first method
        /// declaration in document order. Local functions are a different syntax node and are not
        /// picked. Example: "int Add(int a, int b) =&gt; a + b;" returns "Add". A body with no
        /// method declaration throws NotExistsException when the task is awaited.
        /// </summary>
        public Task<String> ParseScriptMethodNameFromBodyAsync(String body, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNew<String>(() => 
            {
                // The Script parse kind allows top-level statements around the declarations,
                // matching how the body is later compiled.
                var lstMethods = CSharpSyntaxTree.ParseText(body, CSharpParseOptions.Default.WithKind(SourceCodeKind.Script)).GetRoot(cancellationToken).DescendantNodes().OfType<MethodDeclarationSyntax>().ToList();
                var mainMethod = lstMethods.FirstOrDefault();
                if (mainMethod == null)
                    throw new NotExistsException("There is no valid methods-declaration in the scriptmethod!");

                return mainMethod.Identifier.ValueText;
            });
        }

        /// <summary>
        /// A probe id selects compilation against ProbeBoundScriptGlobals with the pre-execute
        /// script included. Without one, the rule compiles against UnboundScriptGlobals and the
        /// pre-execute script is not part of the text.
        /// </summary>
        public Task ValidateTestRuleScriptAsync(String imports, String preExecuteScript, String script, String postExecuteScript, Int32? boundToProbeId, CancellationToken cancellationToken = new CancellationToken())
        {
            if (boundToProbeId.HasValue)
                return this.validateTestRuleScriptBoundToProbeAsync(imports, preExecuteScript, script, postExecuteScript, boundToProbeId.Value, cancellationToken);

            return this.validateTestRuleScriptUnboundAsync(imports, preExecuteScript, script, postExecuteScript, cancellationToken);
        }
        /// <summary>
        /// Normalizes the rule text, attaches the stored methods and imports, appends the
        /// pre-execute script last, and compiles the whole text against ProbeBoundScriptGlobals.
        /// </summary>
        private Task validateTestRuleScriptBoundToProbeAsync(String imports, String preExecuteScript, String script, String postExecuteScript, Int32 boundToProbeId, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Run(() =>
            {
                // As in the other validations, compile errors pass through unchanged and other
                // failures are wrapped.
                try
                {
                    // Normalizes the rule into a statement. Example: "= value > 5" becomes "return
                    // value > 5;" and "return 1" becomes "return 1;"; text already ending in ";"
                    // is left as it is.
                    var ruleScript = script.Trim();
                    if (ruleScript.StartsWith("="))
                        ruleScript = "return " + ruleScript.Substring(1).Trim();
                    if (!ruleScript.EndsWith(";"))
                        ruleScript += ";";

                    // A null or empty pre-execute script becomes "", so the concatenation below
                    // adds only a line break.
                    preExecuteScript = !String.IsNullOrEmpty(preExecuteScript) ? preExecuteScript.Trim() : "";

                    var usedImports = new List<String>();
                    // Starts from the defaults plus each stored method's imports.
                    var scriptWithScriptMethods = this.AttachScriptMethodsToControlScript(ruleScript, ref usedImports);
                    // The caller's imports are merged on top; MergeImports keeps the accumulated
                    // list and adds the defaults again, which are already present.
                    if (!String.IsNullOrWhiteSpace(imports))
                        usedImports = this.MergeImports(imports, usedImports);

                    var options = ScriptOptions.Default.WithImports(usedImports).WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);
                    // The pre-execute script is appended after the rule and the method bodies,
                    // separated by CRLF.
                    scriptWithScriptMethods = scriptWithScriptMethods + "\r\n" + preExecuteScript;

                    var compiledScript = CSharpScript.Create<Object>(scriptWithScriptMethods, options, typeof(ProbeBoundScriptGlobals));
                    var errors = compiledScript.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                    if (errors.Count > 0)
                    {
                        errors.ForEach(error => this.logger.Verbose("Script-Validation-Error: {Message}", error.GetMessage()));
                        throw new ScriptCompilationException("The validation of the testrule-script failed because there are script errors that need to be fixed.", errors);
                    }
                }
                catch (ScriptCompilationException) { throw; }
                catch (Exception ex) { throw new Exception("An unexpected exception occured while validating the testrule-script!", ex); }
            });
        }
        /// <summary>
        /// Uses the same normalization and import handling as the probe-bound path, but compiles
        /// only the rule and the stored methods, against UnboundScriptGlobals.
        /// </summary>
        private Task validateTestRuleScriptUnboundAsync(String imports, String preExecuteScript, String script, String postExecuteScript, CancellationToken cancellationToken = new CancellationToken())
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var ruleScript = script.Trim();
                    if (ruleScript.StartsWith("="))
                        ruleScript = "return " + ruleScript.Substring(1).Trim();
                    if (!ruleScript.EndsWith(";"))
                        ruleScript += ";";

                    var usedImports = new List<String>();
                    var scriptWithScriptMethods = this.AttachScriptMethodsToControlScript(ruleScript, ref usedImports);
                    if (!String.IsNullOrWhiteSpace(imports))
                        usedImports = this.MergeImports(imports, usedImports);

                    var options = ScriptOptions.Default.WithImports(usedImports).WithReferences(typeof(Startup).Assembly, typeof(DomainContext).Assembly);

                    var compiledScript = CSharpScript.Create<Object>(scriptWithScriptMethods, options, typeof(UnboundScriptGlobals));
                    var errors = compiledScript.Compile(cancellationToken).Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                    if (errors.Count > 0)
                    {
                        errors.ForEach(error => this.logger.Verbose("Script-Validation-Error: {Message}", error.GetMessage()));
                        throw new ScriptCompilationException("The validation of the testrule-script failed because there are script errors that need to be fixed.", errors);
                    }
                }
                catch (ScriptCompilationException) { throw; }
                catch (Exception ex) { throw new Exception("An unexpected exception occured while validating the testrule-script!", ex); }
            });
        }
        #endregion



        #region ScriptAlertScriptGlobals

        /// <summary>
        /// Creates the globals for an alert script around the event context and wires each delegate
        /// to a helper in this class. All delegates capture the same optionsBuilder,
        /// currentLifetimeScope and cancellationToken, so values the script sets with SetParameter
        /// or the filter methods are seen by later queries and parameter-list reads. The delegates
        /// return plain values, so they wait on the async helpers synchronously. Finally, the
        /// global instance parameters are loaded into the builder.
        /// </summary>
        public async Task<ScriptAlertScriptGlobals> BuildScriptAlertScriptGlobalAsync(ILifetimeScope currentLifetimeScope, EventContext eventContext, CancellationToken cancellationToken)
        {
            var globals = new ScriptAlertScriptGlobals(eventContext);
            // This local logger, resolved from the caller's scope, is what the Log delegates write
            // to; the query helpers log through the class field instead.
            var logger = currentLifetimeScope.Resolve<ILogger>();


            #region Options

            // One builder per globals object; it is never reset, so settings accumulate over the
            // script's run.
            var optionsBuilder = new ExecutionOptionsBuilder();
            // Gives the script direct access to the builder, for options the other delegates do
            // not set.
            globals.Configure = optionsAction =>
            {
                optionsAction.Invoke(optionsBuilder);
            };

            #endregion



            #region Datasource handling

            globals.QueryValue = (datasourceName, query) =>
            {
                // Options are built when the query is called, not when the globals are created, so
                // parameters set earlier in the script apply to this query.
                var options = optionsBuilder.Build();

                // Blocks until the query finishes; an exception from the helper surfaces wrapped
                // in an AggregateException from .Result.
                return this.queryValueAsync<Object>(datasourceName, query, options, currentLifetimeScope, cancellationToken: cancellationToken).Result;
            };


            globals.QueryList = (datasourceName, query) =>
            {
                var options = optionsBuilder.Build();

                // Same flow as QueryValue, returning every value of the result as a list of
                // objects.
                return this.queryListAsync<Object>(datasourceName, query, currentLifetimeScope, options, cancellationToken: cancellationToken).Result;
            };


            globals.QueryTable = (datasourceName, query) =>
            {
                var options = optionsBuilder.Build();

                // Same flow, returning the result set as a DataTable.
                return this.queryTableAsync(datasourceName, query, currentLifetimeScope, options, cancellationToken: cancellationToken).Result;
            };


            globals.ExecuteCommand = (datasourceName, command) =>
            {
                var options = optionsBuilder.Build();

                // Runs a command that returns no result; Wait blocks until it completes.
                this.executeCommandAsync(datasourceName, command, currentLifetimeScope, options, cancellationToken: cancellationToken).Wait();
            };

            #endregion

            #region Snippets

            // Returns the body of the snippet with the given code; each call resolves the snippet
            // manager in a fresh child scope.
            globals.GetSnippet = (code) =>
            {
                return this.getSnippetAsync(code, currentLifetimeScope).Result;
            };


            // Lets the script fill {{key}} placeholders in a text such as a snippet body.
            globals.ReplacePlaceholder = (body, key, value) =>
            {
                return this.replacePlaceholder(body, key, value, currentLifetimeScope);
            };

            #endregion

            #region Parameters

            // Parameters are kept in the shared builder, and applyQueryParameters reads them for
            // {{name}} placeholders in later queries.
            globals.SetParameter = (name, value) =>
            {
                this.setParameter(name, value, optionsBuilder, currentLifetimeScope);
            };

            globals.GetParameter = (name) =>
            {
                return this.getParameter(name, optionsBuilder, currentLifetimeScope);
            };

            #endregion

            #region ParameterList's

            // Returns the items of a parameter list, narrowed by whatever filter the script has
            // set for that list code.
            globals.GetParameterListItems = (code) =>
            {
                return this.getParameterListItems(code, optionsBuilder, currentLifetimeScope);
            };

            // The filter calls only record a filter in the builder; nothing is queried until
            // GetParameterListItems is called.
            globals.FilterParameterListById = (code, id) =>
            {
                this.filterParameterListById(code, id, optionsBuilder, currentLifetimeScope);
            };
            
            // Filters on the "__id" field, matching any of the given ids.
            globals.FilterParameterListByIds = (code, ids) =>
            {
                this.filterParameterListByIds(code, ids, optionsBuilder, currentLifetimeScope);
            };
            
            globals.FilterParameterListByFieldValue = (code, field, value) =>
            {
                this.filterParameterListByFieldValue(code, field, value, optionsBuilder, currentLifetimeScope);
            };
            
            // Filters a named field of the list against several values at once.
            globals.FilterParameterListByFieldValues = (code, field, values) =>
            {
                this.filterParameterListByFieldValues(code, field, values, optionsBuilder, currentLifetimeScope);
            };

            #endregion



            #region Logging

            // Messages are passed to Serilog as the message template, so text in braces is treated
            // as a property placeholder.
            globals.LogDebug = (message) =>
            {
                logger.Debug(message);
            };
            globals.LogInfo = (message) =>
            {
                logger.Information(message);
            };
            globals.LogWarning = (message) =>
            {
                logger.Warning(message);
            };
            // The exception is attached to the log event together with the message.
            globals.LogError = (exception, message) =>
            {
                logger.Error(exception, message);
            };

            #endregion



            #region Initialize Instance-Parameters

            // Resolved from the caller's scope; only parameters of Global scope are loaded.
            var instanceService = currentLifetimeScope.Resolve<IInstanceService>();
            var instanceParameters = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
            foreach (var instanceParam in instanceParameters)
            {
                var paramValue = instanceService.GetInstanceParameterValue(instanceParam);
                // Goes through the SetParameter delegate, so each global instance parameter can be
                // referenced in queries as {{Name}}, like any parameter the script sets.
                globals.SetParameter(instanceParam.Name, paramValue);
            }

            #endregion



            return globals;
        }
        /// <summary>
        /// Reads an instance parameter's typed value from its JSON. An encrypted value is
        /// Base64-decoded, unprotected with Windows DPAPI in LocalMachine scope and read as UTF-8
        /// text before parsing. The "value" property of the JSON object is converted according to
        /// ParameterType. For example, {"value": 42} with Integer yields the int 42, while Password
        /// and String both yield a string.
        /// </summary>
        private object getInstanceParameterValue(InstanceParameter parameter)
        {
            var jsonValue = parameter.ValueJson;
            if (parameter.IsEncrypted)
            {
                var processedValueJson = jsonValue;
                // An encrypted parameter with no stored value yields null before any decoding is
                // attempted.
                if (processedValueJson == null)
                    return null;

                var data = System.Convert.FromBase64String(processedValueJson.ToString());

                var decodedBytes = System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                var decodedString = System.Text.Encoding.UTF8.GetString(decodedBytes);

                jsonValue = decodedString;
            }

            var jsonObj = JObject.Parse(jsonValue);
            switch (parameter.Type)
            {
                case ParameterType.Boolean:
                    return jsonObj["value"].Value<bool>();
                case ParameterType.DateTime:
                    return jsonObj["value"].Value<DateTime>();
                case ParameterType.Integer:
                    return jsonObj["value"].Value<int>();
                case ParameterType.Numeric:
                    return jsonObj["value"].Value<decimal>();
                case ParameterType.Password:
                case ParameterType.String:
                    return jsonObj["value"].Value<string>();
                // Any other type throws NotImplementedException naming the type.
                default:
                    throw new NotImplementedException($"The InstanceParameter-type '{parameter.Type}' is not implemented!");
            }
        }


        /// <summary>
        /// Replaces every "{{key}}" in body with value.ToString(). Example: key "Name" and value 5
        /// turn "Hi {{Name}}" into "Hi 5". The match is exact and case-sensitive, with no spaces
        /// allowed inside the braces, unlike the query placeholders; a null value throws from
        /// ToString.
        /// </summary>
        private string replacePlaceholder(string body, string key, object value, ILifetimeScope currentLifetimeScope)
        {
            // On the left, four of the braces become two literal braces and the fifth opens the
            // interpolation; on the right, the first brace closes it and the other four become two
            // literal braces.
            var placeholder = $"{{{{{key}}}}}"; //  {{PlaceholderName}}

            body = body.Replace(placeholder, value.ToString());

            return body;
        }

        /// <summary>
        /// Reads a parameter back from the shared builder, including the instance parameters loaded
        /// at setup.
        /// </summary>
        private object getParameter(string name, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            return optionsBuilder.GetParameter(name);
        }
        private void setParameter(string name, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameter(name, value);
        }


        /// <summary>
        /// A child lifetime scope is opened and disposed on each call, so the snippet manager and
        /// its dependencies are released after each lookup.
        /// </summary>
        private async Task<string> getSnippetAsync(string code, ILifetimeScope currentLifetimeScope)
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var snippetManager = innerLifetimeScope.Resolve<ISnippetManager>();
                var snippet = await snippetManager.GetSnippetByCodeAsync(code);

                return snippet.Body;
            }
        }

        /// <summary>
        /// Builds options to read the filter registered for this list code; filters are keyed by
        /// code, so at most one is passed. The list is then looked up by code and its items are
        /// fetched with that filter, or with none.
        /// </summary>
        private async Task<IList<ParameterListItem>> getParameterListItemsAsync(string code, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            var options = optionsBuilder.Build();
            var filters = new List<ParameterListFilter>();
            if (options.ParameterListFilters.ContainsKey(code))
            {
                var findFilter = options.ParameterListFilters[code];
                filters.Add(findFilter);
            }

            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var parameterListManager = innerLifetimeScope.Resolve<IParameterListManager>();
                var pList = await parameterListManager.GetParameterListByCodeAsync(code);

                return await parameterListManager.GetParameterListItemsFilteredAsync(pList.ParameterListId, filters);
            }
        }
        /// <summary>
        /// Synchronous wrapper used by the delegate; blocks on the async fetch.
        /// </summary>
        private IList<ParameterListItem> getParameterListItems(string code, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            return this.getParameterListItemsAsync(code, optionsBuilder, currentLifetimeScope).Result;
        }

        /// <summary>
        /// "__id" is the field name these filters use for an item's id.
        /// </summary>
        private void filterParameterListById(string code, long id, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, "__id", id);
        }
        /// <summary>
        /// The ids are boxed into an object list, the form the builder's multi-value filter takes.
        /// </summary>
        private void filterParameterListByIds(string code, long[] ids, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            var list = new List<object>();
            foreach (var id in ids)
                list.Add(id);
            optionsBuilder.SetParameterListFilterWithValues(code, "__id", list);
        }
        private void filterParameterListByFieldValue(string code, string field, object value, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            optionsBuilder.SetParameterListFilter(code, field, value);
        }
        private void filterParameterListByFieldValues(string code, string field, object[] values, ExecutionOptionsBuilder optionsBuilder, ILifetimeScope currentLifetimeScope)
        {
            var list = values.ToList();
            optionsBuilder.SetParameterListFilterWithValues(code, field, list);
        }


        /// <summary>
        /// Runs a query that yields a single value. Each call opens its own child scope, checks its
        /// arguments, looks the datasource up by name and checks its license. It then fills
        /// placeholders using the dialect's code provider and runs the prepared text through the
        /// engine the factory picks. Any exception, including the argument checks, is logged
        /// through the class logger and rethrown unchanged; timeout defaults to 3600 and is passed
        /// to the engine.
        /// </summary>
        private async Task<TResult> queryValueAsync<TResult>(String datasourceName, String query, ExecutionOptions options, ILifetimeScope currentLifetimeScope, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    // Null and empty both count as missing and raise ArgumentNullException.
                    if (String.IsNullOrEmpty(datasourceName))
                        throw new ArgumentNullException(nameof(datasourceName));
                    if (String.IsNullOrEmpty(query))
                        throw new ArgumentNullException(nameof(query));


                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName);
                    datasourceService.CheckDatasourceLicense(datasource.Type);

                    // The datasource's DialectId is cast to DialectType to choose how placeholder
                    // values are quoted and formatted.
                    var preparedQuery = this.applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);

                    // The factory receives the original query text, while the engine executes the
                    // prepared one.
                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    // The awaited engine result exposes the value through its Result property.
                    return (await queryEngine.QueryValueAsync<TResult>(datasource, preparedQuery, timeout, cancellationToken)).Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }


        /// <summary>
        /// Same steps as queryValueAsync, returning the values as a list; here the scope parameter
        /// comes before the options.
        /// </summary>
        private async Task<IList<TResult>> queryListAsync<TResult>(String datasourceName, String query, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (String.IsNullOrEmpty(datasourceName))
                        throw new ArgumentNullException(nameof(datasourceName));
                    if (String.IsNullOrEmpty(query))
                        throw new ArgumentNullException(nameof(query));


                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName);
                    datasourceService.CheckDatasourceLicense(datasource.Type);

                    var preparedQuery = this.applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);

                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    return (await queryEngine.QueryListAsync<TResult>(datasource, preparedQuery, timeout, cancellationToken)).Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }


        /// <summary>
        /// Same steps as queryValueAsync, returning the result set as a DataTable.
        /// </summary>
        private async Task<DataTable> queryTableAsync(String datasourceName, String query, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();
                try
                {
                    if (String.IsNullOrEmpty(datasourceName))
                        throw new ArgumentNullException(nameof(datasourceName));
                    if (String.IsNullOrEmpty(query))
                        throw new ArgumentNullException(nameof(query));


                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName);
                    datasourceService.CheckDatasourceLicense(datasource.Type);

                    var preparedQuery = this.applyQueryParameters(query, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);

                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, query);
                    return (await queryEngine.QueryTableAsync(datasource, preparedQuery, timeout, cancellationToken)).Result;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception occured while executing the query.");
                    throw;
                }
            }
        }


        /// <summary>
        /// Same steps for a command that returns nothing; only the prepared command text is
        /// executed.
        /// </summary>
        private async Task executeCommandAsync(String datasourceName, String command, ILifetimeScope currentLifetimeScope, ExecutionOptions options, int timeout = 3600, CancellationToken cancellationToken = new CancellationToken())
        {
            using (var innerLifetimeScope = currentLifetimeScope.BeginLifetimeScope())
            {
                var testService = innerLifetimeScope.Resolve<ITestService>();
                var datasourceService = innerLifetimeScope.Resolve<IDatasourceService>();

                try
                {
                    if (String.IsNullOrEmpty(datasourceName))
                        throw new ArgumentNullException(nameof(datasourceName));
                    if (String.IsNullOrEmpty(command))
                        throw new ArgumentNullException(nameof(command));


                    var datasource = await datasourceService.GetDatasourceByNameAsync(datasourceName);
                    datasourceService.CheckDatasourceLicense(datasource.Type);

                    var preparedQuery = this.applyQueryParameters(command, (DialectType)datasource.DialectId, options.Parameters, innerLifetimeScope);

                    var queryEngine = innerLifetimeScope.Resolve<IQueryEngineFactory>().Get(datasource, command);
                    await queryEngine.ExecuteCommandAsync(datasource, preparedQuery, timeout, cancellationToken);
                }
                catch (Exception ex)
                {
                    this.logger.Error(ex, "An exception occured while executing the Command.");
                    throw;
                }
            }
        }



        /// <summary>
        /// Replaces each {{...}} placeholder in the query with text formatted for the datasource
        /// dialect. Inside the braces the first word is the parameter name. An optional part after
        /// a colon is a default value, which may be followed by "as TYPE" or "as TYPE(culture)". A
        /// parameter supplied by the script wins over the default, and a placeholder with neither
        /// throws. Any failure is wrapped in an Exception that keeps the original as its inner
        /// exception.
        /// </summary>
        private string applyQueryParameters(String query, DialectType dialect, Dictionary<String, Object> parameters, ILifetimeScope currentLifetimeScope)
        {
            try
            {
                // The code provider registered under this dialect key does the quoting and the
                // date formatting.
                var codeProvider = currentLifetimeScope.ResolveKeyed<ICodeProvider>(dialect);

                // Matches "{{", then a run of characters other than "}", then "}}"; the whole
                // match is replaced, so spaces inside the braces are allowed.
                var regexParameter = new System.Text.RegularExpressions.Regex("{{\\s*([^}]+)\\s*}}", System.Text.RegularExpressions.RegexOptions.Compiled);
                var match = regexParameter.Match(query);

                while (match.Success)
                {
                    // Splits the placeholder content into parts. The pattern matches either a
                    // piece containing double-quoted text, with its surroundings up to a colon, or
                    // a run of word characters. Example: "Year:2009" gives ["Year", "2009"], and
                    // 'Table:"Orders" as objectname' gives ["Table", '"Orders" as objectname'].
                    string[] paramParts = System.Text.RegularExpressions.Regex.Matches(match.Groups[0].Value.Trim().Replace("{{", "").Replace("}}", ""), "([^:]*\"[^\"]+\"[^:]*)|\\w+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
                    var paramName = paramParts[0].Trim();
                    var replacement = String.Empty;

                    // Parameter names match regardless of letter case; a null dictionary means no
                    // parameter is found, so the default-value path is taken.
                    var parameterKey = parameters?.Keys.FirstOrDefault(key => key.ToUpper().Equals(paramName.ToUpper()));
                    if (parameterKey != null)
                    {
                        var parameterValue = parameters[parameterKey];

                        // A string value is formatted according to the type given after the colon,
                        // if any. A value for which IsNumber() is true is inserted as its ToString
                        // text without quotes, and a DateTime goes through FormatDateTime.
                        if (parameterValue is string)
                        {
                            // With no type part, the value is quoted as a string. Example:
                            // {{Region}} with the parameter value "North" inserts
                            // codeProvider.FormatString("North").
                            if (paramParts.Length < 2)
                                replacement = codeProvider.FormatString(parameterValue.ToString());
                            else
                            {
                                var datatypePart = paramParts[1];

                                // Here the type part is lowercased before splitting, so a culture
                                // name in parentheses also arrives lowercased.
                                if (datatypePart.ToLower().Contains(" as "))
                                {
                                    // The text after " as " is the type; text in parentheses after
                                    // the type is a culture name used by DATE and DATETIME.
                                    var typeDesc = datatypePart.ToLower().Split(new String[] { " as " }, StringSplitOptions.None)[1];
                                    var typeFormat = String.Empty;
                                    if (typeDesc.Contains("("))
                                    {
                                        typeFormat = typeDesc.Substring(typeDesc.IndexOf("(") + 1).Replace(")", "");
                                        typeDesc = typeDesc.Substring(0, typeDesc.IndexOf("(")).ToUpper();
                                    }
                                    else
                                    {
                                        typeDesc = typeDesc.ToUpper();
                                    }

                                    switch (typeDesc)
                                    {
                                        case "PLAINTEXT":
                                            // PLAINTEXT inserts the value as it is, without
                                            // formatting.
                                            replacement = parameterValue.ToString();
                                            break;
                                        case "DATE":
                                            // The string is parsed with the given culture, or with
                                            // en-US when none is given, and then formatted by the
                                            // dialect.
                                            replacement = codeProvider.FormatDate(DateTime.Parse(parameterValue.ToString(), System.Globalization.CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeFormat) ? "en-US" : typeFormat)));
                                            break;
                                        case "DATETIME":
                                            replacement = codeProvider.FormatDateTime(DateTime.Parse(parameterValue.ToString(), System.Globalization.CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeFormat) ? "en-US" : typeFormat)));
                                            break;
                                        case "STRING":
                                            replacement = codeProvider.FormatString(parameterValue.ToString());
                                            break;
                                        case "OBJECTNAME":
                                            replacement = codeProvider.FormatObjectName(parameterValue.ToString());
                                            break;
                                        // Any other type name throws NotImplementedException.
                                        default:
                                            throw new NotImplementedException($"The datatype '{typeDesc}' is not implemented yet!");
                                    }
                                }
                                else
                                    replacement = codeProvider.FormatString(parameterValue.ToString());
                            }
                        }
                        else if (parameterValue.IsNumber())
                            replacement = parameterValue.ToString();
                        else if (parameterValue is DateTime)
                        {
                            // Any value type other than string, number or DateTime falls through
                            // to NotImplementedException.
                            replacement = codeProvider.FormatDateTime((DateTime)parameterValue);
                        }
                        else
                            throw new NotImplementedException();
                    }
                    else
                    {
                        // With no parameter and no default, this throws with a message that shows
                        // the default-value syntax.
                        if (paramParts.Length < 2)
                            throw new Exception($"Parameter '{paramName}': You either need to pass a parameter-value from the control-script or to define a default parameter-value using the syntax 'WHERE MyColumn={{{{{paramName}:2009}}}}' within the query!");

                        else
                        {
                            // The default value is the second part. Example: {{Year:2009}} with no
                            // parameter named Year inserts 2009 unchanged.
                            replacement = paramParts[1];

                            if (replacement.ToLower().Contains(" as "))
                            {
                                // The split ignores letter case, so " AS " and " as " both work;
                                // the part before it is the default value and the part after it is
                                // the type.
                                String[] replacementParts = System.Text.RegularExpressions.Regex.Split(replacement, " as ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                replacement = replacementParts[0].Trim();
                                var typeDesc = replacementParts[1];
                                var typeFormat = String.Empty;
                                // A culture in parentheses, as in "as datetime(de-DE)", becomes
                                // typeFormat, and the type name is upper-cased for the switch.
                                if (typeDesc.Contains("("))
                                {
                                    typeFormat = typeDesc.Substring(typeDesc.IndexOf("(") + 1).Replace(")", "");
                                    typeDesc = typeDesc.Substring(0, typeDesc.IndexOf("(")).ToUpper();
                                }
                                else
                                {
                                    typeDesc = typeDesc.ToUpper();
                                }


                                switch (typeDesc)
                                {
                                    // For every type, surrounding double quotes are stripped from
                                    // the default before it is used. Example: '"Orders" as
                                    // objectname' inserts codeProvider.FormatObjectName("Orders").
                                    case "PLAINTEXT":
                                        if (replacement.StartsWith("\""))
                                            replacement = replacement.Substring(1);
                                        if (replacement.EndsWith("\""))
                                            replacement = replacement.Substring(0, replacement.Length - 1);
                                        break;
                                    case "DATE":
                                        if (replacement.StartsWith("\""))
                                            replacement = replacement.Substring(1);
                                        if (replacement.EndsWith("\""))
                                            replacement = replacement.Substring(0, replacement.Length - 1);
                                        // Without a culture, the default is parsed as an en-US
                                        // date.
                                        var culture = System.Globalization.CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeFormat) ? "en-US" : typeFormat);
                                        var date = DateTime.Parse(replacement, culture);
                                        replacement = codeProvider.FormatDate(date);
                                        break;
                                    case "DATETIME":
                                        if (replacement.StartsWith("\""))
                                            replacement = replacement.Substring(1);
                                        if (replacement.EndsWith("\""))
                                            replacement = replacement.Substring(0, replacement.Length - 1);
                                        var cultureDateTime = System.Globalization.CultureInfo.GetCultureInfo(String.IsNullOrEmpty(typeFormat) ? "en-US" : typeFormat);
                                        var datetime = DateTime.Parse(replacement, cultureDateTime);
                                        replacement = codeProvider.FormatDateTime(datetime);
                                        break;
                                    case "STRING":
                                        if (replacement.StartsWith("\""))
                                            replacement = replacement.Substring(1);
                                        if (replacement.EndsWith("\""))
                                            replacement = replacement.Substring(0, replacement.Length - 1);
                                        replacement = codeProvider.FormatString(replacement);
                                        break;
                                    case "OBJECTNAME":
                                        if (replacement.StartsWith("\""))
                                            replacement = replacement.Substring(1);
                                        if (replacement.EndsWith("\""))
                                            replacement = replacement.Substring(0, replacement.Length - 1);
                                        replacement = codeProvider.FormatObjectName(replacement);
                                        break;
                                    // Any other type name throws NotImplementedException.
                                    default:
                                        throw new NotImplementedException($"The datatype '{typeDesc}' is not implemented yet!");
                                }
                            }
                        }
                    }

                    // The placeholder is spliced out by index, and the search restarts from the
                    // beginning of the new query text, so placeholders are handled from left to
                    // right.
                    query = query.Substring(0, match.Index) + replacement + query.Substring(match.Index + match.Length);
                    match = regexParameter.Match(query);
                }

                return query;
            }
            catch (Exception ex) { throw new Exception("An error occured while applying query parameters!", ex); }
        }

        #endregion


    }
}
