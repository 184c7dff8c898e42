/*
 * Decides whether the numeric probe values of a test result lie close together, meaning each one
 * falls inside a percentage band around their mean. Evaluation first requires the MaxDeviation
 * setting. It then rejects results that have an exception probe, fewer than two probes, or
 * successful probes of more than one value kind. Finally it checks every successful numeric value
 * against the mean widened by the configured fraction. Parameter definitions and message
 * translations are built lazily once per instance, and the MessageId returned with a result is the
 * key into the translation table.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations
{
    public class ApproxEqual : IMethodImplementation
    {
        /// <summary>
        /// Built on first access and then reused by the instance; it holds the single required
        /// MaxDeviation setting, a fraction applied to the absolute mean, so the default 0.05 means
        /// 5%.
        /// </summary>
        Lazy<List<MethodParameterDefinition>> parameterDefinitionsLazy = new Lazy<List<MethodParameterDefinition>>(
            () =>
            {
                // The bounds span the full int range, so they restrict the setting no further than
                // int itself does.
                int minvalue = int.MinValue, maxvalue = int.MaxValue;

                return new List<MethodParameterDefinition>()
                {
                    new MethodParameterDefinition
                    {
                        Id = new Guid("180BC142-6818-4731-8F37-A4C0B573448B"),
                        UniqueName = "MaxDeviation",
                        Type = MethodParameterType.Decimal,
                        Unit = MethodParameterUnit.Percentage,
                        Label = new Dictionary<string, string>()
                        {
                            { "en", "Max. Deviation" },
                            { "de", "Max. Abweichung" }
                        },
                        Description = new Dictionary<string, string>()
                        {
                            { "en", "Enter the maximum deviation around the average of all probes that is allowed to fulfil the test." },
                            { "de", "Geben Sie die maximal erlaubte Abweichung um den Mittelwert aller Proben ein." }
                        },
                        Help = new Dictionary<string, string>()
                        {
                            { "en", "https://docs.example/en/doc/testmethods/approxequal" },
                            { "de", "https://docs.example/de/doc/testmethods/approxequal" }
                        },
                        Sort = 1,
                        Required = true,
                        DefaultValue = 0.05, // 5%
                        MinNumericValue = minvalue,
                        MaxNumericValue = maxvalue,
                        NumericSteps = 0.01M,
                        NumericDecimalPlaces = 2
                    }
                };
            });

        public List<MethodParameterDefinition> ParameterDefinitions { get { return parameterDefinitionsLazy.Value; } }
        /// <summary>
        /// Two probes is the declared minimum, and EvaluateTestResultAsync enforces it again
        /// itself; null declares no upper limit.
        /// </summary>
        public int? MinProbesCount => 2;
        public int? MaxProbesCount => null;

        /// <summary>
        /// A fresh list is created on every access.
        /// </summary>
        public List<IssueProcessingDefinition> IssueProcessingDefinitions => new List<IssueProcessingDefinition>()
        {
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.SingleRow },
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.RowWithProbesMarked },
            new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.RowWithIssueIndicator }
        };

        /// <summary>
        /// Throws PrerequisitesNotMetException naming every required definition that the test has
        /// no parameter for, such as "MaxDeviation", so evaluation stops before any probe is
        /// examined.
        /// </summary>
        private void checkRequiredParameters(TestResult testResult)
        {
            var requiredParameterDefinitions = ParameterDefinitions.Where(p => p.Required).Select(p => p.Id);
            if (!requiredParameterDefinitions.All(paramId => testResult.Test.Parameters.Any(p => p.MethodParameterId.Equals(paramId))))
            {
                // The names are worked out only on failure, with the same match as the check
                // above.
                var missingParameters = ParameterDefinitions.Where(p => p.Required && !testResult.Test.Parameters.Any(tp => tp.MethodParameterId.Equals(p.Id))).Select(p => p.UniqueName).ToList();
                var missingParametersString = string.Join(", ", missingParameters);
                throw new PrerequisitesNotMetException("The following required testmethod-settings are missing: " + missingParametersString);
            }
        }

        private TestParameter getParameter(TestResult testResult, string uniqueName)
        {
            // The name is matched case-insensitively against the definitions.
            var methodParameterId = ParameterDefinitions.FirstOrDefault(pd => pd.UniqueName.Equals(uniqueName, StringComparison.InvariantCultureIgnoreCase))?.Id;
            if (methodParameterId == Guid.Empty)
            {
                throw new NotExistsException();
            }

            // Returns null if the test holds no parameter with that id; for required definitions,
            // checkRequiredParameters has already ruled this out.
            return testResult.Test.Parameters.FirstOrDefault(p => p.MethodParameterId.Equals(methodParameterId));
        }

        /// <summary>
        /// Keyed by the MessageId values 100 to 102 that EvaluateTestResultAsync sets, each with
        /// English and German text.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> MessageTranslations
        {
            get
            {
                return messageTranslationsLazy.Value;
            }
        }

        /// <summary>
        /// Works synchronously, and each outcome is wrapped in an already completed task.
        /// </summary>
        public Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken)
        {
            checkRequiredParameters(context.TestResult);

            decimal average;
            TestParameter parameter;

            // This check comes before the probe count, so a lone probe that threw yields Error,
            // not NotEvaluated.
            if (context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Exception).Count() > 0)
            {
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Error,
                    Message = "At least one probe threw an exception.",
                    MessageId = 100
                });
            }

            // Counts probes of every status, so two probes pass here even when only one succeeded;
            // the numeric count further down catches that case.
            if (context.TestResult.ProbeValues.Count < 2)
            {
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.NotEvaluated,
                    Message = "There must be at least two probes to apply this test method.",
                    MessageId = 101
                });
            }


            // Only successful probes are classified, by which value slot they fill; a probe that
            // fills two slots adds to both counts.
            var numericProbeValuesAttributes = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueNumeric.HasValue).Count();
            var booleanProbeValuesAttributes = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueBoolean.HasValue).Count();
            var dateTimeProbeValuesAttributes = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueDateTime.HasValue).Count();
            var stringProbeValuesAttributes = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => !string.IsNullOrWhiteSpace(pv.ValueString)).Count();
            var probeValuesAttributes = new[]
            {
                numericProbeValuesAttributes,
                booleanProbeValuesAttributes,
                dateTimeProbeValuesAttributes,
                stringProbeValuesAttributes
            };

            // Numeric values mixed with any other kind, for example two numeric probes and one
            // string probe, end in Error with no MessageId.
            if (probeValuesAttributes.Count(c => c > 0) > 1)
            {
                // Bei 2 oder mehr Attributetypen ist dies ein Fehler.
                var exception = new Exception("The method ApproxEqual can only compare numeric values. This test contains at least one probe that is of another type.");
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Error,
                    Exception = exception,
                });
            }

            parameter = getParameter(context.TestResult, "MaxDeviation");            
            decimal maxDeviation = parameter.ValueNumeric.Value;
            // Reached with at most one kind present, so fewer than two numeric values means all
            // successful values are of another kind, or there are too few of them.
            if (numericProbeValuesAttributes >= 2)
            {
                var numericProbeValues = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueNumeric.HasValue).ToList();
                average = numericProbeValues.Average(pv => pv.ValueNumeric.Value);
                // Math.Abs keeps the band symmetric for a negative mean. With values 10, 12 and 14
                // and a deviation of 0.05, the mean is 12 and the band is 11.4 to 12.6, so 10 and
                // 14 fall outside. With a mean of 0 the band has no width, so any nonzero value
                // fails.
                var notWithin = numericProbeValues.Where(pv => 
                    pv.ValueNumeric.Value > average + (Math.Abs(average) * maxDeviation) || 
                    pv.ValueNumeric.Value < average - (Math.Abs(average) * maxDeviation)).ToList();

                if (notWithin.Count >= 1)
                {
                    // The deviation is shown as a percentage by multiplying the stored fraction by
                    // 100.
                    var message = $"There are {notWithin.Count} probe-values that are outside of the allowed deviation of {(maxDeviation * 100)}% around the average of {average}!";
                    if (notWithin.Count == 1)
                    {
                        // Rewrites both "are" and the plural noun for a single offender, giving
                        // "There is 1 probe-value that is outside".
                        message = message.Replace("are", "is");
                        message = message.Replace("probe-values", "probe-value");
                    }           
                    
                    return Task.FromResult(new EvaluateTestResult
                    {
                        Status = TestResultStatusEnum.Failed,
                        Message = message,
                        MessageId = 102
                    });
                }

                // Values lying exactly on a band edge pass, because both comparisons are strict.
                return Task.FromResult(new EvaluateTestResult { Status = TestResultStatusEnum.Success });
            }
            else
            {
                // Covers the cases that the kind check above lets through, such as a single
                // numeric success or only non-numeric values.
                var exception = new Exception("The method ApproxEqual can only compare numeric values. This test contains at least one probe that is of another type.");
                return Task.FromResult(new EvaluateTestResult()
                {
                    Status = TestResultStatusEnum.Error,
                    Exception = exception,
                });
            }
        }

        Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() =>
        {
            return new Dictionary<int, Dictionary<string, string>>
            {
                {
                    100,  new Dictionary<string, string>
                    {
                         { "en", "At least one probe threw an exception." },
                         { "de", "Mindestens eine Probe weist einen Fehler bei der Ausführung auf." }
                    }
                },
                {
                    101,  new Dictionary<string, string>
                    {
                         { "en", "There must be at least two active probes to apply this test method." },
                         { "de", "Für die Ausführung dieser Test-Methode werden mindestens zwei aktive Proben benötigt." }
                    }
                },
                {
                    102,  new Dictionary<string, string>
                    {
                         { "en", "The test failed because there is at least one probe value that lies outside the allowed range." },
                         { "de", "Der Test ist fehlgeschlagen, da mindestens ein Proben-Wert ausserhalb des festgelegten Bereichs liegt." }
                    }
                },
            };
        });
    }
}
