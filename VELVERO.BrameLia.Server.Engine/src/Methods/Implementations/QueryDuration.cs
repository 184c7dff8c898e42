/*
 * Evaluates a test that passes when the probe's query duration stays within the configured
 * MaxDuration setting. EvaluateTestResultAsync first calls checkRequiredParameters, which throws
 * if a required setting is missing. It then returns early on an exception probe or an empty probe
 * list. Finally it reads MaxDuration through getParameter and compares it with the first
 * successful probe's Duration.
 */
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Domain;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations
{
    public class QueryDuration : IMethodImplementation
    {
        /// <summary>
        /// Defines the single setting MaxDuration: a required integer in milliseconds with a
        /// default of 5000. Test parameters reference it through MethodParameterId matching this
        /// Id.
        /// </summary>
        Lazy<List<MethodParameterDefinition>> parameterDefinitionsLazy = new Lazy<List<MethodParameterDefinition>>(() =>
            new List<MethodParameterDefinition> {
                new MethodParameterDefinition {
                    Id = new Guid("08D40B7E-2292-4587-A013-384C02DFA320"),
                    UniqueName = "MaxDuration",
                    Type = MethodParameterType.Integer,
                    Unit = MethodParameterUnit.Milliseconds,
                    Label = new Dictionary<string, string> {
                        { "en", "Max. Duration" },
                        { "de", "Max. Dauer" }
                    },
                    Description = new Dictionary<string, string> {
                        { "en", "Enter the maximum duration for executing the query in milliseconds." },
                        { "de", "Geben Sie die maximal erlaubte Ausführungsdauer der Abfrage in Millisekunden ein." }
                    },
                    Help = new Dictionary<string, string> {
                        { "en", "https://docs.example/en/doc/testmethods/queryduration" },
                        { "de", "https://docs.example/de/doc/testmethods/queryduration" }
                    },
                    Sort = 1,
                    Required = true,
                    DefaultValue = 5000
                }
            }
        );

        Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() =>
            new Dictionary<int, Dictionary<string, string>>()
            {
                { 100, new Dictionary<string, string>() { { "en", "The query threw an exception." }, { "de", "Die Abfrage weist einen Fehler bei der Ausführung auf." } } },
                { 101, new Dictionary<string, string>() { { "en", "The duration of the query couldn't be determined." }, { "de", "Die Abfragedauer konnte nicht evaluiert werden." } } },
                { 102, new Dictionary<string, string>() { { "en", "There must be one active probe to apply this test method." }, { "de", "Für die Ausführung dieser Test-Methode wird eine aktive Probe benötigt." } } },
                { 103, new Dictionary<string, string>() { { "en", "The test failed because executing the query took too long." }, { "de", "Der Test ist fehlgeschlagen, da die Ausführung der Abfrage zu lange gedauert hat." } } }
            }
        );


        public List<MethodParameterDefinition> ParameterDefinitions => parameterDefinitionsLazy.Value;

        /// <summary>
        /// One probe is expected. The evaluation itself rejects only zero probes and reads the
        /// first successful one.
        /// </summary>
        public int? MinProbesCount => 1;
        public int? MaxProbesCount => 1;

        public List<IssueProcessingDefinition> IssueProcessingDefinitions => new List<IssueProcessingDefinition>()
        {
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.Bind },
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.ValueScript }
        };

        /// <summary>
        /// Throws PrerequisitesNotMetException naming every required definition whose Id is absent
        /// from the test's parameters; with MaxDuration unset, the message ends in "MaxDuration".
        /// Returns normally when all of them are present.
        /// </summary>
        void checkRequiredParameters(TestResult testResult)
        {
            if (!ParameterDefinitions
                .Where(p => p.Required).Select(p => p.Id)
                .All(paramId => testResult.Test.Parameters.Any(p => p.MethodParameterId.Equals(paramId)))
            )
            {
                // Rebuilt only on failure, to name the missing settings separated by commas.
                var missingParameters = ParameterDefinitions
                    .Where(p => p.Required && !testResult.Test.Parameters.Any(tp => tp.MethodParameterId.Equals(p.Id)))
                    .Select(p => p.UniqueName)
                    .ToList();

                var missingParametersString = string.Join(", ", missingParameters);

                throw new PrerequisitesNotMetException("The following required testmethod-settings are missing: " + missingParametersString);
            }
        }

        /// <summary>
        /// Resolves a setting in two steps: first the definition by unique name, ignoring case,
        /// then the test parameter whose MethodParameterId equals that definition's Id. Returns
        /// null when the test has no matching parameter.
        /// </summary>
        TestParameter getParameter(TestResult testResult, string uniqueName)
        {
            var paramId = this.ParameterDefinitions.FirstOrDefault(pd => pd.UniqueName.Equals(uniqueName, StringComparison.InvariantCultureIgnoreCase))?.Id;
            if (paramId == Guid.Empty)
                throw new NotExistsException();

            return testResult.Test.Parameters.FirstOrDefault(p => p.MethodParameterId.Equals(paramId));
        }

        public Dictionary<int, Dictionary<string, string>> MessageTranslations => messageTranslationsLazy.Value;

        public Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken)
        {
            // Runs before any probe check, so a missing setting surfaces as an exception rather
            // than as an EvaluateTestResult.
            checkRequiredParameters(context.TestResult);

            // Any exception probe yields Exception status before any duration is examined.
            if (context.TestResult.ProbeValues.Count(pv => pv.StatusId == (int)ProbeValueStatusEnum.Exception) > 0)
            {
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Exception,
                    Message = "At least one probe threw an exception.",
                    MessageId = 100
                });
            }

            // Only an empty probe list returns Indifferent here; when there are several probes,
            // the first successful one is used below.
            if (context.TestResult.ProbeValues.Count < 1)
            {
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Indifferent,
                    Message = "There must be exactly one probe to apply this test method.",
                    MessageId = 102
                });
            }

            // MaxDuration is required and checkRequiredParameters has already run, so the
            // parameter is found here. Its ValueNumeric is cast to double for the comparison.
            var maxDuration = (double)getParameter(context.TestResult, "MaxDuration").ValueNumeric.Value;
            // Probes in any status other than Success are skipped when choosing the probe.
            var probeValue = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).FirstOrDefault();
            // A probe without a recorded Duration fails with MessageId 101.
            if (!probeValue.Duration.HasValue)
            {
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Failed,
                    Message = "The probe has no duration what is needed to apply this test method.",
                    MessageId = 101
                });
            }

            // The limit is inclusive and the comparison does no unit conversion: with the default
            // of 5000, a Duration of 5000 succeeds and 5001 falls through to the MessageId 103
            // failure.
            if (probeValue.Duration.Value <= maxDuration)
            {
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Success
                });
            }

            return Task.FromResult(new EvaluateTestResult()
            {
                Status = TestResultStatusEnum.Failed,
                Message = "The query duration for the probe lasted too long.",
                MessageId = 103
            });
        }
    }
}
