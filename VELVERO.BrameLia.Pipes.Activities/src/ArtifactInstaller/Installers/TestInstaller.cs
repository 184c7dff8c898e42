/*
 * Installs a test or test template from activity inputs, through either a validation path that
 * changes nothing or a real install path. ValidateAsync and ExecuteAsync both call
 * ExtractInputsAsync first, which fills the instance fields. They then call ApplyParametersAsync,
 * which may replace the name with a pipe parameter, and every later step reads those fields.
 * Validation only reports how a clash with an existing test name would be handled. Execution
 * creates or updates the test, then syncs its probes, then its rules, then its suite assignments.
 * Both paths rewrite the same fields, so overlapping calls on one instance would mix their inputs.
 */
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;
using VELVERO.BrameLia.Pipes.Filesystem;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Methods;
using VELVERO.BrameLia.Server.Engine.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    /// <summary>
    /// Handles ArtifactType.Test artifacts; services come in through the constructor, and all
    /// per-run data lives in the fields below.
    /// </summary>
    public class TestInstaller : IArtifactInstaller
    {
        #region Fields
        private readonly ILogger _Logger;
        private readonly IDatasourceService _DatasourceService;
        private readonly ISuiteService _SuiteService;
        private readonly IMethodService _MethodService;
        private readonly ITestService _TestService;

        /// <summary>
        /// Per-run inputs, set by ExtractInputsAsync (the name also by ApplyParametersAsync) and
        /// read by every later step; they keep the previous run's values until extraction
        /// overwrites them.
        /// </summary>
        private string globalId;
        private bool isTemplate;
        private string name;
        private string description;
        private string documentationUrl;
        /// <summary>
        /// Holds the script text itself; an input containing '://' has already been replaced by
        /// that file's UTF-8 contents during extraction.
        /// </summary>
        private string controlScript;
        private Method method;
        private TestStatus status;
        /// <summary>
        /// Stored as one comma-joined string, so ["a","b"] is saved as "a,b".
        /// </summary>
        private List<string> tags;
        /// <summary>
        /// One dictionary per probe definition, keyed by GlobalId, Name, Type, Description and
        /// type-specific keys read in installTestProbesAsync.
        /// </summary>
        private List<Dictionary<string, object>> probeDefinitions;
        /// <summary>
        /// One dictionary per rule definition; rules are matched to existing ones by Name, not by
        /// GlobalId.
        /// </summary>
        private List<Dictionary<string, object>> ruleDefinitions;
        /// <summary>
        /// Suite references, each expected in the form 'global:&lt;suite global id&gt;'.
        /// </summary>
        private List<string> suiteIdentifiers;
        /// <summary>
        /// Falls back to Overwrite when the inputs carry no ConflictResolution key.
        /// </summary>
        private ConflictResolution conflictResolution;
        #endregion

        #region Consturctor
        /// <summary>
        /// Only stores the services; no input is read until ValidateAsync or ExecuteAsync runs.
        /// </summary>
        public TestInstaller(
            ILogger logger,
            IDatasourceService datasourceService,
            ISuiteService suiteService,
            IMethodService methodService,
            ITestService testService)
        {
            _Logger = logger;
            _DatasourceService = datasourceService;
            _SuiteService = suiteService;
            _MethodService = methodService;
            _TestService = testService;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Reports what installing would do without changing anything: either an input error, or
        /// how an existing test with the same name would be handled under the configured conflict
        /// resolution. With no name clash, the result carries only the artifact details.
        /// </summary>
        public async Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Extract Inputs
            try
            {
                // A failed extraction is returned as an INPUT_ERROR result instead of being
                // thrown, so a bad input shows up in validation.
                await ExtractInputsAsync(activityHandler, context);
            }
            catch (Exception ex)
            {
                // Fields set before the failing input hold the new values; the rest may still be
                // null or hold a previous run's values, so GlobalId or Name can be missing here.
                var r = new ArtifactInstallerValidationResult()
                {
                    Name = activityHandler.Activity.Name,
                    ArtifactType = ArtifactType.Test,
                    ArtifactGlobalId = this.globalId,
                    ArtifactName = this.name,
                    ArtifactDescription = this.description
                };
                r.AddError("INPUT_ERROR", "Error when exracting activity inputs.", ex);

                return r;
            }

            // Apply parameter input requests
            await this.ApplyParametersAsync(activityHandler, context);

            // Generate and add validation results 
            string artifactLabel = "test";
            // Tests and templates share all of this logic; only the label used in messages and
            // logs differs.
            if (this.isTemplate)
            {
                artifactLabel = "test template";
            }

            _Logger.Information("Validating " + artifactLabel + " {GlobalId}.", this.globalId);

            ArtifactInstallerValidationResult result = new ArtifactInstallerValidationResult()
            {
                Name = activityHandler.Activity.Name,
                ArtifactType = ArtifactType.Test,
                ArtifactGlobalId = this.globalId,
                ArtifactName = this.name,
                ArtifactDescription = this.description
            };           

            // Check for conflicts
            Test conflictTest = await this._TestService.GetTestByNameAsync(this.name, false);
            // The lookup uses the name after ApplyParametersAsync. A name entered for the New case
            // is therefore checked again here on the next validation.
            if (conflictTest != null)
            {
                // Each resolution adds exactly one message describing the outcome for the user.
                switch (this.conflictResolution)
                {
                    case ConflictResolution.Fail:
                        result.AddError("FAIL", "A " + artifactLabel + " with the same name already exists. The installer will fail if you proceed with the installation.", null);
                        break;
                    case ConflictResolution.Overwrite:
                        result.AddWarning("OVERWRITE", "A " + artifactLabel + " with the same name already exists. The installer will overwrite it if you proceed with the installation.");
                        break;
                    case ConflictResolution.New:
                        if (conflictTest != null)
                        {
                            string defaultName = conflictTest.Name;
                            // Tries Name_001 through Name_998 and stops at the first free name.
                            // For example, if 'Orders' and 'Orders_001' exist, the suggestion is
                            // 'Orders_002'. If every name is taken, the suggestion stays
                            // 'Orders_998'.
                            for (int number = 1; number < 999; number++)
                            {
                                defaultName = conflictTest.Name + "_" + number.ToString("#000");

                                var t = await this._TestService.GetTestByNameAsync(defaultName, false);
                                if (t == null) break;
                            }

                            // Requests a new name under the key '<globalId>.Name', the same key
                            // ApplyParametersAsync reads, passing the clashing name and the
                            // suggested free one.
                            result.AddInputRequest(
                                InputType.Text,
                                "A " + artifactLabel + " with the same name already exists. The installer will create a new one with a new name if you proceed with the installation. Enter a name for the new " + artifactLabel + ".",
                                "" + globalId + ".Name",
                                "Name",
                                "Enter a name for the new " + artifactLabel + ".",
                                "NAME",
                                "ALREADYEXISTS",
                                3,
                                100,
                                null,
                                null,
                                null,
                                conflictTest.Name,
                                defaultName);
                        }
                        
                        break;
                    case ConflictResolution.Skip:
                        result.AddWarning("SKIP", "A " + artifactLabel + " with the same name already exists. The installer will skip the installation if you proceed.");
                        break;
                    case ConflictResolution.Ask:
                        // Offers the three choices Overwrite, New and Skip under the key
                        // '<globalId>.Update'.
                        result.AddInputRequest(
                            InputType.Selection,
                            "A " + artifactLabel + " with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.",
                            "" + globalId + ".Update",
                            "Conflict Resolution",
                            "A " + artifactLabel + " with the same name already exists. Choose whether you want to overwrite it, create a new one with a new name, or to skip it.",
                            "INPUT_REQUEST",
                            null,
                            null,
                            null,
                            null,
                            null,
                            new List<InputOption>()
                            {
                                new InputOption()
                                {
                                    Id = "Overwrite",
                                    Label = "Overwrite existing " + artifactLabel,
                                    Order = 1
                                },
                                new InputOption()
                                {
                                    Id = "New",
                                    Label = "Create a new " + artifactLabel,
                                    Order = 2
                                },
                                new InputOption()
                                {
                                    Id = "Skip",
                                    Label = "Skip installation of " + artifactLabel,
                                    Order = 3
                                }
                            }
                        );
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Performs the install: resolves a name clash, creates or updates the test, then installs
        /// probes, rules and suite links in that order. Any exception is logged and rethrown, and
        /// this method does not undo steps that already ran.
        /// </summary>
        public async Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Extract Inputs
            try
            {
                // Extraction and parameters must come first because every step below reads the
                // fields they set.
                await ExtractInputsAsync(activityHandler, context);

                // Apply parameters
                await ApplyParametersAsync(activityHandler, context);

                // Install the test or test template
                string artifactLabel = "test";
                if (this.isTemplate)
                {
                    artifactLabel = "test template";
                }

                _Logger.Information("Installing " + artifactLabel + " {GlobalId}.", this.globalId);

                // Checked against the name after parameters are applied, so a user-entered new
                // name leads to a fresh test instead of a clash.
                Test conflictTest = await this._TestService.GetTestByNameAsync(this.name, false);
                Test r = null;
                if (conflictTest != null)
                {
                    // Fail stops before anything is written.
                    if (this.conflictResolution == ConflictResolution.Fail)
                    {
                        string errorMessage = "A " + artifactLabel + " with the name '" + this.name + "' already exists and the installer is configured to fail in such a case!";

                        _Logger.Error(errorMessage);
                        throw new Exception(errorMessage);
                    }
                    else if (this.conflictResolution == ConflictResolution.Skip)
                    {
                        _Logger.Information("The " + artifactLabel + " installation is skipped, because a " + artifactLabel + " with the name '{Name}' already exists and the installer is configured to skip in such a case!", this.name);
                        // Skipping leaves the existing test and its probes, rules and suites
                        // untouched.
                        return;
                    }
                    else if (this.conflictResolution == ConflictResolution.Overwrite)
                    {
                        // Overwrite keeps the existing TestId and IssueProcessing and replaces the
                        // other fields with the inputs. Probes, rules and suites are then synced
                        // against that same test.
                        _Logger.Information("Updating already existing " + artifactLabel + " {TestId}", conflictTest.TestId);
                        r = await this._TestService.UpdateTestAsync(
                            testId: conflictTest.TestId,
                            name: this.name,
                            description: this.description,
                            documentationUrl: this.documentationUrl,
                            methodId: this.method.MethodId,
                            controlScript: this.controlScript,
                            tags: String.Join(",", this.tags),
                            status: this.status,
                            issueProcessing: conflictTest.IssueProcessing,
                            globalId: this.globalId,
                            isTemplate: this.isTemplate
                        );
                    }
                    else
                    {
                        // Reached for New or Ask. With those settings, the clash must already be
                        // gone once the '<globalId>.Name' parameter is applied; otherwise
                        // installation stops here.
                        string errorMessage = "A " + artifactLabel + " with the name '" + this.name + "' already exists and the conflict resolution '" + this.conflictResolution + "' couldn't be applied!";

                        _Logger.Error(errorMessage);
                        throw new Exception(errorMessage);
                    }
                }
                else
                {
                    _Logger.Debug("Creating " + artifactLabel + " {name}.", this.name);
                    // CreateTestAsync takes no control script or status, so the new test is
                    // updated with them right away, and r is replaced by the updated test.
                    r = await this._TestService.CreateTestAsync(
                        globalId: this.globalId,
                        name: this.name,
                        description: this.description,
                        documentationUrl: this.documentationUrl,
                        methodId: this.method.MethodId,
                        tags: String.Join(",", this.tags),
                        isTemplate: this.isTemplate
                    );

                    // Update base test
                    r = await this._TestService.UpdateTestAsync(
                        testId: r.TestId,
                        name: this.name,
                        description: this.description,
                        documentationUrl: this.documentationUrl,
                        methodId: this.method.MethodId,
                        controlScript: this.controlScript,
                        tags: String.Join(",", this.tags),
                        status: this.status,
                        issueProcessing: r.IssueProcessing,
                        globalId: this.globalId,
                        isTemplate: this.isTemplate
                    );
                }

                #region Handle Probes
                // Probes go before rules because a rule's 'global:' probe reference must resolve
                // to a probe of this test.
                await this.installTestProbesAsync(r, this.probeDefinitions, activityHandler, context);
                #endregion

                #region Handle Rules
                await this.installTestRulesAsync(r, this.ruleDefinitions, activityHandler, context);
                #endregion

                #region Assign test to suites
                // Suite linking comes last and uses r, the created or overwritten test.
                await this.assignToSuitesAsync(r, this.suiteIdentifiers, activityHandler, context);
                #endregion

                _Logger.Information(artifactLabel + " {GlobalId} successfully installed.", this.globalId);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace for the caller.
                _Logger.Error(ex, "An exception occured when installing a test or test template!");
                throw;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Installes all probes and takes care whether they alread existed or not
        /// </summary>
        /// <param name="test"></param>
        /// <param name="probeDefinitions"></param>
        /// <param name="activityHandler"></param>
        /// <param name="context"></param>
        private async Task installTestProbesAsync(Test test, List<Dictionary<string, object>> probeDefinitions, ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Get existing Probes
            var existingProbes = await this._TestService.GetProbesOfTestAsync(test.TestId);

            // Delete probes that are not part of the definition
            var probesToDelete = existingProbes
                .Where(p => 
                    !probeDefinitions.Select(pd => pd["GlobalId"].ToString()).ToList().Contains(p.GlobalId) && !String.IsNullOrWhiteSpace(p.GlobalId)
                ).ToList();
            // Existing probes whose GlobalId is missing from the definitions are deleted; a blank
            // GlobalId is never deleted, and this match is case-sensitive. For example, existing
            // 'p1' and 'p2' with definitions ['p1'] deletes only 'p2'. The list is then reloaded
            // so the lookup below sees only probes that still exist.
            if (probesToDelete.Count > 0)
            {
                foreach (Probe pToDelete in probesToDelete)
                {
                    _Logger.Debug("Deleting Probe {ProbeId} because it's not part of the definition.", pToDelete.ProbeId);
                    await _TestService.DeleteProbeAsync(pToDelete.ProbeId);
                }        
                
                // Refetch existing probes
                existingProbes = await this._TestService.GetProbesOfTestAsync(test.TestId);
            }
                 
            // Install the test's probes
            foreach (Dictionary<string, object> probeDef in probeDefinitions)
            {
                // Every definition needs GlobalId, Name, Type and Description keys. A missing key
                // throws KeyNotFoundException, which stops the install with earlier probes already
                // written.
                string pdGlobalId = probeDef["GlobalId"].ToString();

                _Logger.Information("Installing Probe {GlobalId}.", pdGlobalId);

                string pdName = probeDef["Name"].ToString();
                // Lowercased so 'Static' or 'DYNAMIC' match. Any other type reads no extra keys,
                // creates nothing when new, and only updates base data when the probe exists.
                string pdType = probeDef["Type"].ToString().ToLower();
                string pdDescription = probeDef["Description"].ToString();
                
                // Get data depending on whether type is static or dynamic
                object pdStaticValue = null;
                // At most one of these four is set, chosen by StaticType in
                // convertStaticProbeValue.
                bool? pdStaticValueBoolean = null;
                DateTime? pdStaticValueDateTime = null;
                decimal? pdStaticValueNumeric = null;
                string pdStaticValueString = null;

                // The datasource id stays 0 unless the reference has the 'global:' form.
                string pdDynDatasource = null;
                int pdDynDatasourceId = 0;
                string pdDynQuery = null;
                int pdDynQueryTimeout = 0;
                ProbeExtraction pdDynExtraction = ProbeExtraction.FirstCell;
                string pdDynFunction = null;
                string pdDynColumn = null;
                string pdDynIdentityColumn = null;
                string pdDynFilter = null;

                if (pdType == "static")
                {
                    string pdStaticType = probeDef["StaticType"].ToString();
                    pdStaticValue = probeDef["StaticValue"];

                    convertStaticProbeValue(pdStaticType, pdStaticValue,
                        out pdStaticValueBoolean,
                        out pdStaticValueDateTime,
                        out pdStaticValueNumeric,
                        out pdStaticValueString);
                }
                else if (pdType =="dynamic")
                {
                    pdDynDatasource = probeDef["Datasource"].ToString();
                    // The reference is expected to begin with 'global:' in any case; for example,
                    // 'GLOBAL:sales' looks up global id 'sales'. An unknown datasource aborts the
                    // install.
                    if (pdDynDatasource.ToLower().Contains("global:"))
                    {
                        string datasourceGlobalId = pdDynDatasource.Substring("global:".Length);

                        Datasource datasource = await this._DatasourceService.GetDatasourceByGlobalIdAsync(datasourceGlobalId, true);
                        if (datasource == null)
                        {
                            throw new Exception("A datasource with the globalId '" + datasourceGlobalId + "' doesn't exist!");
                        }
                        pdDynDatasourceId = datasource.DatasourceId;
                    }

                    pdDynQuery = probeDef["Query"].ToString();
                    // A query containing '://' is treated as a filesystem path, and the file's
                    // UTF-8 text becomes the query.
                    if (pdDynQuery.Contains("://"))
                    {
                        _Logger.Verbose("Loading query from file {FilePath}.", pdDynQuery);

                        File scriptFile = await activityHandler.GetFileFromFilesystemAsync(pdDynQuery, context);
                        pdDynQuery = Encoding.UTF8.GetString(scriptFile.Data);
                    }

                    string dynExtraction = probeDef["Extraction"].ToString();
                    // Parsing ignores case and also accepts numeric strings, so 'firstcell' is
                    // valid.
                    if (!Enum.TryParse(dynExtraction, true, out pdDynExtraction))
                    {
                        throw new Exception("Couldn't convert the value '" + dynExtraction + "' to a valid ProbeExtraction-type!");
                    }

                    // This is an unboxing cast, so the value must be a boxed int; a boxed long or
                    // a string throws InvalidCastException.
                    pdDynQueryTimeout = (int)probeDef["QueryTimeout"];

                    // Extended Extractions
                    pdDynFunction = probeDef["Function"]?.ToString();
                    // These extended-extraction keys must exist but may hold null, which ?. passes
                    // on as null.
                    pdDynColumn = probeDef["Column"]?.ToString();
                    pdDynIdentityColumn = probeDef["IdentityColumn"]?.ToString();
                    pdDynFilter = probeDef["Filter"]?.ToString();
                }

                // Look whether the probe already existed
                var probe = existingProbes.FirstOrDefault(p => p.GlobalId.Equals(pdGlobalId, StringComparison.InvariantCultureIgnoreCase));
                // Matched by GlobalId ignoring case, against the list reloaded after deletions.
                if (probe == null)
                {
                    // Only new probes of type static or dynamic are created.
                    if (pdType == "static")
                    {
                        _Logger.Debug("Creating static Probe {GlobalId}.", pdGlobalId);

                        await this._TestService.CreateStaticProbeAsync(
                            testId: test.TestId,
                            globalId: pdGlobalId,
                            name: pdName,
                            description: pdDescription,
                            valueBoolean: pdStaticValueBoolean,
                            valueDateTime: pdStaticValueDateTime,
                            valueNumeric: pdStaticValueNumeric,
                            valueString: pdStaticValueString
                        );
                    }
                    else if (pdType == "dynamic")
                    {
                        _Logger.Debug("Creating dynamic Probe {GlobalId}.", pdGlobalId);

                        await this._TestService.CreateDynamicProbeAsync(
                            testId: test.TestId,
                            globalId: pdGlobalId,
                            name: pdName,
                            description: pdDescription,
                            datasourceId: pdDynDatasourceId,
                            sql: pdDynQuery,
                            extraction: pdDynExtraction,
                            function: pdDynFunction,
                            column: pdDynColumn,
                            identityColumn: pdDynIdentityColumn,
                            filter: pdDynFilter
                        );
                    }
                }
                else
                {
                    // Update base probe data
                    await this._TestService.UpdateProbeAsync(
                        probeId: probe.ProbeId,
                        name: pdName,
                        description: pdDescription,
                        globalId: pdGlobalId
                    );

                    // Update type specific data
                    if (pdType == "static")
                    {
                        // Base fields are updated above for every type; this type-specific update
                        // follows only for static or dynamic.
                        _Logger.Debug("Updating static Probe {GlobalId} (ProbeId={ProbeId}).", pdGlobalId, probe.ProbeId);

                        await this._TestService.UpdateStaticProbeAsync(
                            probeId: probe.ProbeId,
                            valueBoolean: pdStaticValueBoolean,
                            valueDateTime: pdStaticValueDateTime,
                            valueNumeric: pdStaticValueNumeric,
                            valueString: pdStaticValueString
                        );
                    }
                    else if (pdType == "dynamic")
                    {
                        _Logger.Debug("Updating dynamic Probe {GlobalId} (ProbeId={ProbeId}).", pdGlobalId, probe.ProbeId);

                        // Existing dynamic probes get the query timeout along with the rest of the
                        // dynamic settings.
                        await this._TestService.UpdateDynamicProbeAsync(
                            probeId: probe.ProbeId,
                            datasourceId: pdDynDatasourceId,
                            sql: pdDynQuery,
                            queryTimeout: pdDynQueryTimeout,
                            extraction: pdDynExtraction,
                            function: pdDynFunction,
                            column: pdDynColumn,
                            identityColumn: pdDynIdentityColumn,
                            filter: pdDynFilter
                        );
                    }
                }

                pdStaticValueBoolean = null;
                pdStaticValueDateTime = null;
                pdStaticValueNumeric = null;
                pdStaticValueString = null;

                pdDynQuery = null;
                pdDynFunction = null;
                pdDynColumn = null;
                pdDynIdentityColumn = null;
                pdDynFilter = null;
            }
        }

        /// <summary>
        /// Installes all rules and takes care whether they alread existed or not
        /// </summary>
        /// <param name="test"></param>
        /// <param name="ruleDefinitions"></param>
        /// <param name="activityHandler"></param>
        /// <param name="context"></param>
        private async Task installTestRulesAsync(Test test, List<Dictionary<string, object>> ruleDefinitions, ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Get existing rules
            var existingRules = await this._TestService.GetRulesOfTestAsync(test.TestId);

            // Delete rules that are not part of the definition
            var rulesToDelete = existingRules
                .Where(p =>
                    !ruleDefinitions.Select(rd => rd["Name"].ToString()).ToList().Contains(p.Name) && !String.IsNullOrWhiteSpace(p.Name)
                ).ToList();
            // Rules are keyed by Name: an existing rule whose name is absent from the definitions
            // is deleted, unless that name is blank. The list is then reloaded before matching.
            if (rulesToDelete.Count > 0)
            {
                foreach (TestRule ruleToDelete in rulesToDelete)
                {
                    _Logger.Debug("Deleting Rule {TestRuleId} because it's not part of the definition.", ruleToDelete.TestRuleId);
                    await _TestService.DeleteTestRuleAsync(ruleToDelete.TestRuleId);
                }

                // Refetch existing rules
                existingRules = await this._TestService.GetRulesOfTestAsync(test.TestId);
            }

            // Install the test's rules
            foreach (Dictionary<string, object> ruleDef in ruleDefinitions)
            {
                // GlobalId, Name, Description, Active, FaultTolerance, FaultToleranceType, Probe
                // and the four script keys are all required; a missing key throws
                // KeyNotFoundException.
                string rdGlobalId = ruleDef["GlobalId"].ToString();

                _Logger.Information("Installing Rule {GlobalId}.", rdGlobalId);

                string rdName = ruleDef["Name"].ToString();
                string rdDescription = ruleDef["Description"].ToString();
                // Direct unboxing: Active must be a boxed bool and FaultTolerance a boxed decimal.
                // A boxed double such as 0.5 throws InvalidCastException.
                bool rdActive = (bool)ruleDef["Active"];
                decimal rdFaultTolerance = (decimal)ruleDef["FaultTolerance"];
                string rdFaultToleranceType_raw = ruleDef["FaultToleranceType"].ToString();
                FaultToleranceType rdFaultToleranceType = FaultToleranceType.AbsoluteRows;
                // Case-insensitive, and numeric strings are accepted as well.
                if (!Enum.TryParse(rdFaultToleranceType_raw, true, out rdFaultToleranceType))
                {
                    throw new Exception("Couldn't convert the value '" + rdFaultToleranceType_raw + "' to a valid FaultToleranceType-type!");
                }
                string rdProbe = ruleDef["Probe"].ToString();
                int rdProbeId = 0;
                // Only 'global:' references are resolved; anything else leaves probe id 0. The
                // resolved probe must exist and belong to this test, which the probes installed
                // just before can satisfy.
                if (rdProbe.ToLower().Contains("global:"))
                {
                    string probeGlobalId = rdProbe.Substring("global:".Length);

                    Probe probe = await this._TestService.GetProbeByGlobalIdAsync(probeGlobalId);
                    if (probe == null)
                    {
                        throw new Exception("A probe with the globalId '" + probeGlobalId + "' doesn't exist!");
                    }
                    // A probe of another test is rejected, even when its global id exists.
                    if (probe.TestId != test.TestId)
                    {
                        throw new Exception(String.Format("The probe with the globalId '{0}' doesn't belong to the test {1}!", probeGlobalId, test.TestId));
                    }
                    rdProbeId = probe.ProbeId;
                }

                string rdImports = ruleDef["Imports"].ToString();
                // Imports, PreExecuteScript, Script and PostExecuteScript all follow one rule: a
                // non-null value containing '://' is a filesystem path, and the file's UTF-8
                // contents replace it.
                if (rdImports.Contains("://"))
                {
                    _Logger.Verbose("Loading Imports from file {FilePath}.", rdImports);

                    File importsFile = await activityHandler.GetFileFromFilesystemAsync(rdImports, context);
                    rdImports = Encoding.UTF8.GetString(importsFile.Data);
                }

                string rdPreExecScript = ruleDef["PreExecuteScript"].ToString();
                // Same file-path rule as Imports.
                if (rdPreExecScript.Contains("://"))
                {
                    _Logger.Verbose("Loading PreExecuteScript from file {FilePath}.", rdPreExecScript);

                    File preExecScriptFile = await activityHandler.GetFileFromFilesystemAsync(rdPreExecScript, context);
                    rdPreExecScript = Encoding.UTF8.GetString(preExecScriptFile.Data);
                }

                string rdScript = ruleDef["Script"].ToString();
                // Same file-path rule as Imports.
                if (rdScript.Contains("://"))
                {
                    _Logger.Verbose("Loading script from file {FilePath}.", rdScript);

                    File scriptFile = await activityHandler.GetFileFromFilesystemAsync(rdScript, context);
                    rdScript = Encoding.UTF8.GetString(scriptFile.Data);
                }

                string rdPostExecScript = ruleDef["PostExecuteScript"].ToString();
                // Same file-path rule as Imports.
                if (rdPostExecScript.Contains("://"))
                {
                    _Logger.Verbose("Loading PostExecuteScript from file {FilePath}.", rdPostExecScript);

                    File postExecScriptFile = await activityHandler.GetFileFromFilesystemAsync(rdPostExecScript, context);
                    rdPostExecScript = Encoding.UTF8.GetString(postExecScriptFile.Data);
                }

                // Look whether the rule already existed
                var rule = existingRules.FirstOrDefault(p => p.Name.Equals(rdName, StringComparison.InvariantCultureIgnoreCase));
                // Matched by name ignoring case. A renamed rule is therefore created anew, while
                // the rule under its old name was deleted above.
                if (rule == null)
                {
                    _Logger.Debug("Creating Rule {GlobalId}.", rdGlobalId);

                    await this._TestService.CreateTestRuleAsync(
                        testId: test.TestId,
                        globalId: rdGlobalId,
                        name: rdName,
                        description: rdDescription,
                        active: rdActive,
                        faultTolerance: rdFaultTolerance,
                        faultToleranceType: rdFaultToleranceType,
                        imports: rdImports,
                        preExecuteScript: rdPreExecScript,
                        script: rdScript,
                        postExecuteScript: rdPostExecScript,
                        probeId: rdProbeId
                    );
                }
                else
                {
                    _Logger.Debug("Updating Rule {GlobalId} (TestRuleId={TestRuleId}).", rdGlobalId, rule.TestRuleId);

                    // The update also writes the definition's GlobalId onto the existing rule.
                    await this._TestService.UpdateTestRuleAsync(
                        testRuleId: rule.TestRuleId,
                        name: rdName,
                        description: rdDescription,
                        active: rdActive,
                        faultTolerance: rdFaultTolerance,
                        faultToleranceType: rdFaultToleranceType,
                        imports: rdImports,
                        preExecuteScript: rdPreExecScript,
                        script: rdScript,
                        postExecuteScript: rdPostExecScript,
                        probeId: rdProbeId,
                        globalId: rdGlobalId
                    );
                }
            }
        }

        /// <summary>
        /// Assigns the test to all suites defined in the definition that don't already have the test assigned.
        /// </summary>
        /// <param name="test"></param>
        /// <param name="suiteIdentifiers"></param>
        private async Task assignToSuitesAsync(Test test, List<string> suiteIdentifiers, ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Suites are handled in list order. The first bad identifier throws, so later suites
            // stay unassigned while earlier assignments remain.
            foreach (string suiteIdentifier in suiteIdentifiers)
            { 
                int suiteId = 0;

                // Only 'global:<id>' identifiers are handled: 'global:nightly' resolves suite
                // 'nightly', while a plain '12' throws NotImplementedException.
                if (suiteIdentifier.ToLower().Contains("global:"))
                {
                    string suiteGlobalId = suiteIdentifier.Substring("global:".Length);

                    Suite suite = await _SuiteService.GetSuiteByGlobalIdAsync(suiteGlobalId, false, true);
                    if (suite == null)
                    {
                        throw new Exception("A suite with the globalId '" + suiteGlobalId + "' doesn't exist!");
                    }
                    suiteId = suite.SuiteId;
                }
                else
                {
                    throw new NotImplementedException("A handler for the suite-identifier '" + suiteIdentifier + "' is actually not implemented in the TestIntaller.");
                }

                // The test is added only if the suite's current tests lack its TestId, so
                // rerunning the install does not add it a second time.
                bool testAlreadyAssigned = (await this._TestService.GetTestsOfSuiteAsync(suiteId))
                    .Any(t => t.TestId.Equals(test.TestId));

                if (!testAlreadyAssigned)
                {
                    _Logger.Debug("Assigning test {TestId} to Suite {SuiteId}.", test.TestId, suiteId);
                    await this._TestService.AddTestToSuiteAsync(test.TestId, suiteId);
                }
            }
        }

        /// <summary>
        /// Converts a static probe value into the typed variable that matches the given static type.
        /// </summary>
        private static void convertStaticProbeValue(string staticType, object staticValue, out bool? valueBoolean, out DateTime? valueDateTime, out decimal? valueNumeric, out string valueString)
        {
            // All four outputs start as null, so on success exactly one of them is set.
            valueBoolean = null;
            valueDateTime = null;
            valueNumeric = null;
            valueString = null;

            try
            {
                // The type name is matched ignoring case. For example, 'Int32' with 42 gives
                // valueNumeric 42 and leaves the other three null.
                switch (staticType.ToLower())
                {
                    // For a null value, Convert returns an empty string, 0, DateTime.MinValue or
                    // false instead of throwing, so a null StaticValue is stored as that default.
                    case "string":
                        valueString = Convert.ToString(staticValue);
                        break;
                    // Every integer width shares the decimal output with decimal.
                    case "int16":
                    case "int32":
                    case "int64":
                    case "decimal":
                        valueNumeric = Convert.ToDecimal(staticValue);
                        break;
                    // Strings are parsed using the current culture.
                    case "datetime":
                        valueDateTime = Convert.ToDateTime(staticValue);
                        break;
                    case "boolean":
                        valueBoolean = Convert.ToBoolean(staticValue);
                        break;
                    // An unknown type throws inside the try block, so it also arrives wrapped as
                    // the inner exception below.
                    default:
                        throw new Exception("The type '" + staticType + "' is no valid static probe value!");
                }
            }
            catch (Exception ex)
            {
                // Every conversion failure surfaces as one exception type, with the cause kept as
                // InnerException.
                throw new Exception("Couldn't convert the static value to its typed variable because an exception occured!", ex);
            }
        }

        /// <summary>
        /// Reads and checks the activity inputs into the fields, loading the control script from
        /// the filesystem when needed; each failed check throws ArgumentException. It must run
        /// before ApplyParametersAsync and before any install step.
        /// </summary>
        private async Task ExtractInputsAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            Dictionary<string, object> inputs = activityHandler.Activity.Inputs;

            // Most inputs are read by indexer with direct casts, so a missing key throws
            // KeyNotFoundException and a value of the wrong type throws InvalidCastException.
            this.globalId = (string)inputs["GlobalId"];
            if (String.IsNullOrWhiteSpace(this.globalId))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.globalId");
            }

            // IsTemplate gets an explicit presence check, while Status and ConflictResolution are
            // optional, with the defaults Active and Overwrite.
            if (!inputs.ContainsKey("IsTemplate"))
            {
                throw new ArgumentException("Required.", "inputs.isTemplate");
            }
            this.isTemplate = (bool)inputs["IsTemplate"];

            // The value must be a boxed TestStatus or a boxed value of its underlying integer type
            // for this cast.
            this.status = inputs.ContainsKey("Status") ? (TestStatus)inputs["Status"] : TestStatus.Active;

            this.name = (string)inputs["Name"];
            if (String.IsNullOrWhiteSpace(this.name))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.name");
            }

            this.description = (string)inputs["Description"];
            this.documentationUrl = (string)inputs["DocumentationUrl"];

            string methodRaw = (string)inputs["Method"];
            if (String.IsNullOrWhiteSpace(methodRaw))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.method");
            }
            // Loads every method and matches UniqueName ignoring case; an unknown name is
            // rejected.
            List<Method> allMethods = await this._MethodService.GetAllMethodsAsync();
            this.method = allMethods.FirstOrDefault(m => m.UniqueName.Equals(methodRaw, StringComparison.InvariantCultureIgnoreCase));
            if (this.method == null)
            {
                throw new ArgumentException("Invalid method '" + methodRaw + "'.", "inputs.method");
            }

            this.controlScript = (string)inputs["ControlScript"];
            // The control script must be non-null. A '://' value is read from the filesystem
            // before the blank check, so an empty file is rejected too.
            if (this.controlScript.Contains("://"))
            {
                _Logger.Verbose("Loading controlScript from file {FilePath}.", this.controlScript);

                File scriptFile = await activityHandler.GetFileFromFilesystemAsync(this.controlScript, context);
                this.controlScript = Encoding.UTF8.GetString(scriptFile.Data);
            }
            if (String.IsNullOrWhiteSpace(this.controlScript))
            {
                throw new ArgumentException("Cannot be null or empty string.", "inputs.controlScript");
            }
            // Tags, Probes, Rules and Suites must be exactly these list types.
            this.tags = (List<string>)inputs["Tags"];
            this.probeDefinitions = (List<Dictionary<string, object>>)inputs["Probes"];
            this.ruleDefinitions = (List<Dictionary<string, object>>)inputs["Rules"];

            // Suite identifiers are resolved only later, during ExecuteAsync.
            this.suiteIdentifiers = (List<string>)inputs["Suites"];

            // Conflict resolution
            this.conflictResolution = inputs.ContainsKey("ConflictResolution") ? (ConflictResolution)inputs["ConflictResolution"] : ConflictResolution.Overwrite;
        }

        /// <summary>
        /// Replaces the name with the pipe parameter '&lt;globalId&gt;.Name' when present, e.g.
        /// 'abc.Name' = 'Orders_002' for global id 'abc'. It needs globalId already set, and it
        /// does its work synchronously before returning a completed task.
        /// </summary>
        private Task ApplyParametersAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context)
        {
            // Name
            string nameParam = globalId + ".Name";
            // Without the parameter, the extracted name is kept.
            if (context.HasParameter(nameParam))
            {
                this.name = (string)context.GetParameter(nameParam).Value;
            }

            return Task.CompletedTask;
        }
        #endregion
    }
}
