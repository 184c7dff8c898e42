/*
 * Evaluates a test that passes only when the successful probe values are not all the same.
 * EvaluateTestResultAsync returns early if any probe is an exception or if there are fewer than
 * two probes. Otherwise it counts distinct values per value kind among successful probes and sums
 * those counts. A sum of zero or one fails the test and anything larger succeeds, and message ids
 * 100 to 103 are the keys of MessageTranslations.
 */
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Domain;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations
{
    public class NotEqual : IMethodImplementation
    {
        /// <summary>
        /// Built on the first read of MessageTranslations and then reused by the same instance;
        /// maps each MessageId the evaluation returns to its text per language code.
        /// </summary>
        Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() =>
            new Dictionary<int, Dictionary<string, string>>()
            {
                { 100, new Dictionary<string, string>() { { "en", "At least one probe threw an exception." }, { "de", "Mindestens eine Probe weist einen Fehler bei der Ausführung auf." } } },
                { 101, new Dictionary<string, string>() { { "en", "There must be at least two active probes to apply this test method." }, { "de", "Für die Ausführung dieser Test-Methode werden mindestens zwei aktive Proben benötigt." } } },
                { 102, new Dictionary<string, string>() { { "en", "The test couldn't be evaluated because there are no probe values." }, { "de", "Der Test konnte nicht ausgeführt werden, da keine Proben-Werte vorhanden sind." } } },
                { 103, new Dictionary<string, string>() { { "en", "The test failed because the probe values are all equal." }, { "de", "Der Test ist fehlgeschlagen, da alle Proben-Werte übereinstimmen." } } }
            }
        );

    
        public List<MethodParameterDefinition> ParameterDefinitions =>
            new List<MethodParameterDefinition>();

        /// <summary>
        /// At least two probes are required, while MaxProbesCount returns null and so sets no upper
        /// value.
        /// </summary>
        public int? MinProbesCount => 2;
        public int? MaxProbesCount => default(int?);

        public List<IssueProcessingDefinition> IssueProcessingDefinitions => new List<IssueProcessingDefinition>()
        {
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.Bind },
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.ValueScript },
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.TestCaseDefinition }
        };

        public Dictionary<int, Dictionary<string, string>> MessageTranslations => messageTranslationsLazy.Value;

        public Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken)
        {
            // An exception probe takes precedence over every other check, so even two differing
            // successful values still yield Exception status.
            if (context.TestResult.ProbeValues.Count(pv => pv.StatusId == (int)ProbeValueStatusEnum.Exception) > 0) {
                return Task.FromResult(new EvaluateTestResult() {
                    Status = TestResultStatusEnum.Exception,
                    Message = "At least one probe threw an exception.",
                    MessageId = 100
                });
            }

            // Counts all probe values whatever their status. Probes with a status other than
            // Success or Exception pass this check but drop out of the distinct counts below.
            if (context.TestResult.ProbeValues.Count < 2) {
                return Task.FromResult(new EvaluateTestResult() {
                    Status = TestResultStatusEnum.Indifferent,
                    Message = "There must be at least two probes to apply this test method.",
                    MessageId = 101
                });
            }

            // Each count below is the number of distinct values within one value kind among
            // successful probes, not the number of probes. For example, numeric values 5, 5 and 7
            // give 2.
            var numericCount = context.TestResult.ProbeValues
                .Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success)
                .Where(pv => pv.ValueNumeric != null)
                .Select(pv => pv.ValueNumeric.Value)
                .GroupBy(v => v)
                .Count();

            var booleanCount = context.TestResult.ProbeValues
                .Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success)
                .Where(pv => pv.ValueBoolean != null)
                .GroupBy(pv => pv.ValueBoolean)
                .Count();

            var dateTimeCount = context.TestResult.ProbeValues
                .Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success)
                .Where(pv => pv.ValueDateTime != null)
                .GroupBy(pv => pv.ValueDateTime)
                .Count();

            // Strings count only when no typed field is set, so a probe carrying both a number and
            // a string adds to numericCount alone.
            var stringCount = context.TestResult.ProbeValues
                .Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success)
                .Where(pv =>
                    pv.ValueString != null &&
                    pv.ValueNumeric == null &&
                    pv.ValueBoolean == null &&
                    pv.ValueDateTime == null
                )
                .GroupBy(pv => pv.ValueString)
                .Count();

            // Matches probes whose string is blank, whose typed fields are all null and whose
            // formatted text is exactly "NULL". They all share one group, so this count is 0 or 1.
            var nullCount = context.TestResult.ProbeValues
                .Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success)
                .Where(pv =>
                    string.IsNullOrWhiteSpace(pv.ValueString) &&
                    pv.ValueNumeric == null &&
                    pv.ValueBoolean == null &&
                    pv.ValueDateTime == null &&
                    pv.ValueFormatted == "NULL"
                )
                .GroupBy(pv => pv.ValueFormatted)
                .Count();

            // Summing across kinds treats values of different kinds as unequal: numeric 5 plus
            // string "x" gives 1 + 1 = 2 and passes. A probe with several typed fields set adds to
            // each of those counts.
            var totalDistinctTypes = numericCount + booleanCount + dateTimeCount + stringCount + nullCount;

            // Zero means no successful probe held a countable value, for instance when every probe
            // has some other status.
            if (totalDistinctTypes == 0) {
                return Task.FromResult(new EvaluateTestResult() {
                    Status = TestResultStatusEnum.Failed,
                    Message = "The test couldn't be evaluated because there are no probe values.",
                    MessageId = 102
                });
            }

            // Exactly one distinct value overall means every counted probe agrees, as with numeric
            // 5 and 5.
            if (totalDistinctTypes == 1) {
                return Task.FromResult(new EvaluateTestResult() {
                    Status = TestResultStatusEnum.Failed,
                    Message = "The test failed because all probe values are equal.",
                    MessageId = 103
                });
            }

            return Task.FromResult(new EvaluateTestResult() {
                Status = TestResultStatusEnum.Success
            });
        }
    }
}
