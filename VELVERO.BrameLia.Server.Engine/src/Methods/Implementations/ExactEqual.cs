/*
 * Decides whether several probe results agree exactly and builds the test result, with defects,
 * for the engine. EvaluateTestResultAsync first rejects runs where a probe threw or fewer than two
 * probes exist. It then sends the run to the tabular path if any probe carries JSON, and to the
 * scalar path otherwise. The scalar path counts distinct values across the successful probes. The
 * tabular path parses each probe into a DataTable and checks shape and column types. It then
 * matches rows by key columns or by row position and records missing-key and cell-difference
 * defects, capped by the user parameters and filtered by the chosen data protection level.
 */
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Common.Exceptions;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations
{
    /// <summary>
    /// Checks that all probes are equal.
    /// </summary>
    public class ExactEqual : IMethodImplementation
    {
        /// <summary>
        /// Default cap on stored cell-difference defects (code 103) per probe value when the test
        /// defines no MaxDefectsStoredDifferences parameter.
        /// </summary>
        private const int DEFAULT_4STORE_DIFF = 100;
        /// <summary>
        /// Default cap on stored missing-key defects (code 104) per probe value when
        /// MaxDefectsStoredMissingKeys is not set.
        /// </summary>
        private const int DEFAULT_4STORE_MISSINGKEYS = 100;
        /// <summary>
        /// Fallback protection level used when the DataProtection parameter is absent or blank; it
        /// must match one of the list item keys below.
        /// </summary>
        private const string DEFAULT_4DATA_PROTECTION_LEVEL = "KEYVALUES";

        /// <summary>
        /// Built once per instance on first access to ParameterDefinitions; getParameter resolves a
        /// unique name to a test parameter through the Id values defined here.
        /// </summary>
        private Lazy<List<MethodParameterDefinition>> parameterDefinitionsLazy = new Lazy<List<MethodParameterDefinition>>(() =>
        {
            // The -1 lower bound is the "no limit" sentinel described to users; evaluateJsonAsync
            // turns -1 into int.MaxValue.
            const int UNLIMITED_MIN_VALUE = -1;
            // Upper bound left open so any non-negative cap can be entered.
            const int UNLIMITED_MAX_VALUE = int.MaxValue;

            return new List<MethodParameterDefinition>
            {
                new MethodParameterDefinition
                {
                    // getParameter uses this Id to find the matching parameter stored on the test,
                    // so changing it detaches already saved parameter values.
                    Id = new Guid("AB4C5A64-2BDA-40B6-854E-FBF4291BCB04"),
                    UniqueName = "MaxDefectsStoredDifferences",
                    Type = MethodParameterType.Integer,
                    Unit = MethodParameterUnit.None,
                    Label = new Dictionary<string, string>
                    {
                        ["en"] = "Max. differences stored",
                        ["de"] = "Max. Anzahl gespeicherter Differenzen"
                    },
                    Description = new Dictionary<string, string>
                    {
                        ["en"] = "Enter the maximum amount of differences stored in the test results. (-1 = no limit)",
                        ["de"] = "Geben Sie an, wieviele Differenzen im Testresultat maximal gespeichert werden sollen. (-1 = keine Limite)"
                    },
                    Help = new Dictionary<string, string>
                    {
                        ["en"] = "https://docs.example/en/doc/testmethods/exactequal",
                        ["de"] = "https://docs.example/de/doc/testmethods/exactequal"
                    },
                    Sort = 1,
                    Required = false,
                    DefaultValue = DEFAULT_4STORE_DIFF,
                    MinNumericValue = UNLIMITED_MIN_VALUE,
                    MaxNumericValue = UNLIMITED_MAX_VALUE,
                    NumericSteps = 1,
                    NumericDecimalPlaces = 0
                },
                new MethodParameterDefinition
                {
                    Id = new Guid("ED95C8EF-05B6-404D-8827-B9A0CC262675"),
                    UniqueName = "MaxDefectsStoredMissingKeys",
                    Type = MethodParameterType.Integer,
                    Unit = MethodParameterUnit.None,
                    Label = new Dictionary<string, string>
                    {
                        ["en"] = "Max. missing keys",
                        ["de"] = "Max. Anzahl fehlender Schlüssel"
                    },
                    Description = new Dictionary<string, string>
                    {
                        ["en"] = "Enter the maximum amount of missing keys stored in the test results. (-1 = no limit)",
                        ["de"] = "Geben Sie an, wieviele fehlende Schlüssel im Testresultat maximal gespeichert werden sollen. (-1 = keine Limite)"
                    },
                    Help = new Dictionary<string, string>
                    {
                        ["en"] = "https://docs.example/en/doc/testmethods/exactequal",
                        ["de"] = "https://docs.example/de/doc/testmethods/exactequal"
                    },
                    Sort = 2,
                    Required = false,
                    DefaultValue = DEFAULT_4STORE_MISSINGKEYS,
                    MinNumericValue = UNLIMITED_MIN_VALUE,
                    MaxNumericValue = UNLIMITED_MAX_VALUE,
                    NumericSteps = 1,
                    NumericDecimalPlaces = 0
                },
                new MethodParameterDefinition
                {
                    Id = new Guid("D58C6A98-4838-4CC2-BA71-FEB7CF6F2B75"),
                    UniqueName = "DataProtection",
                    Type = MethodParameterType.List,
                    Unit = MethodParameterUnit.None,
                    Label = new Dictionary<string, string>
                    {
                        ["en"] = "Data Protection Level",
                        ["de"] = "Datenschutz"
                    },
                    Description = new Dictionary<string, string>
                    {
                        ["en"] = "Choose what data should be stored in the testresults.",
                        ["de"] = "Wählen Sie die in den Testresultaten zu speichernden Daten aus."
                    },
                    Help = new Dictionary<string, string>
                    {
                        ["en"] = "https://docs.example/en/doc/testmethods/exactequal",
                        ["de"] = "https://docs.example/de/doc/testmethods/exactequal"
                    },
                    ListItems = new List<MethodParameterListItem>
                    {
                        new MethodParameterListItem
                        {
                            // These keys are compared against the upper-cased parameter value in
                            // evaluateJsonAsync; NOPERSISTENCE sets both caps to 0, KEYCOLUMNS
                            // adds field names, and KEYVALUES also adds values and rows.
                            Key = "NOPERSISTENCE",
                            Sort = 1,
                            Label = new Dictionary<string, string>
                            {
                                ["en"] = "Do not save any data",
                                ["de"] = "Keine Daten speichern"
                            }
                        },
                        new MethodParameterListItem
                        {
                            Key = "KEY",
                            Sort = 2,
                            Label = new Dictionary<string, string>
                            {
                                ["en"] = "Store key values only",
                                ["de"] = "Nur Schlüsselwerte speichern"
                            }
                        },
                        new MethodParameterListItem
                        {
                            Key = "KEYCOLUMNS",
                            Sort = 3,
                            Label = new Dictionary<string, string>
                            {
                                ["en"] = "Store key values and column names",
                                ["de"] = "Schlüsselwerte und Spaltennamen speichern"
                            }
                        },
                        new MethodParameterListItem
                        {
                            Key = "KEYVALUES",
                            Sort = 4,
                            Label = new Dictionary<string, string>
                            {
                                ["en"] = "Store key values, column names and values",
                                ["de"] = "Schlüsselwerte, Spaltennamen und Werte speichern"
                            }
                        },
                    },
                    Sort = 3,
                    Required = true,
                    DefaultValue = DEFAULT_4DATA_PROTECTION_LEVEL
                }
           };
        });

        /// <summary>
        /// Localised texts keyed by the MessageId values returned in EvaluateTestResult (100–104,
        /// 190, 191), with "en" and "de" entries for each.
        /// </summary>
        private Lazy<Dictionary<int, Dictionary<string, string>>> messageTranslationsLazy = new Lazy<Dictionary<int, Dictionary<string, string>>>(() =>
        {
            return new Dictionary<int, Dictionary<string, string>>
            {
                [100] = new Dictionary<string, string>
                {
                    ["en"] = "At least one probe threw an exception.",
                    ["de"] = "Mindestens eine Probe weist einen Fehler bei der Ausführung auf."
                },
                [101] = new Dictionary<string, string>
                {
                    ["en"] = "There must be at least two active probes to apply this test method.",
                    ["de"] = "Für die Ausführung dieser Test-Methode werden mindestens zwei aktive Proben benötigt."
                },
                [102] = new Dictionary<string, string>
                {
                    ["en"] = "The test couldn't be evaluated because there are no probe values.",
                    ["de"] = "Der Test konnte nicht ausgeführt werden, da keine Proben-Werte vorhanden sind."
                },
                [103] = new Dictionary<string, string>
                {
                    ["en"] = "The test failed because the probe values are not equal.",
                    ["de"] = "Der Test ist fehlgeschlagen, da die Proben-Werte nicht übereinstimmen."
                },
                [104] = new Dictionary<string, string>
                {
                    ["en"] = "The test failed because the probe values do not contain the same key-values.",
                    ["de"] =  "Der Test ist fehlgeschlagen, da die Proben-Werte nicht dieselben Schlüsselwerte beinhalten."
                },
                [190] = new Dictionary<string, string>
                {
                    ["en"] = "The probes do not have the same dimensionality. Either the amount of columns or rows are different.",
                    ["de"] = "Die Proben weisen eine unterschiedliche Dimensionalität auf. Entweder ist die Anzahl Spalten oder die Anzahl Zeilen unterschiedlich."
                },
                [191] = new Dictionary<string, string>
                {
                    ["en"] = "The columns of the probes do not have the same datatype.",
                    ["de"] = "Die Spalten der Proben weisen unterschiedliche Datentypen auf."
                }
            };
        });

        #region IMethodExecution
        /// <summary>
        /// Gets the list of parameter definitions.
        /// </summary>
        public List<MethodParameterDefinition> ParameterDefinitions
        {
            // Returns the same cached list on every call, so callers that change it change it for
            // this instance.
            get { return parameterDefinitionsLazy.Value; }
        }

        /// <summary>
        /// Gets the min amount of probes to apply this test.
        /// </summary>
        public int? MinProbesCount
        {
            get
            {
                // Fixed minimum of two, since equality needs something to compare against;
                // EvaluateTestResultAsync checks this again at run time.
                return 2;
            }
        }

        /// <summary>
        /// Gets the max amount of probes to apply this test.
        /// No limitations regarding probes.
        /// </summary>
        public int? MaxProbesCount
        {
            get
            {
                // Null means there is no upper bound on the number of probes.
                return null;
            }
        }

        /// <summary>
        /// Gets the issue value locations to be stored in the test results.
        /// </summary>
        public List<IssueProcessingDefinition> IssueProcessingDefinitions
        {
            get
            {
                // A new list is built on each access, offering the three modes none, location
                // only, and location plus value.
                return new List<IssueProcessingDefinition>
                {
                    new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.None },
                    new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.Location },
                    new IssueProcessingDefinition { IssueProcessingMode = IssueProcessingMode.LocationValue }
                };
            }
        }

        /// <summary>
        /// Gets the message translations.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> MessageTranslations
        {
            get { return messageTranslationsLazy.Value; }
        }
        #endregion

        #region IMethodImplementation
        /// <summary>
        /// Evaluates the testresult.
        /// </summary>
        /// <param name="context">The <see cref="TestContext"/>.</param>
        /// <param name="options">The <see cref="ExecutionOptions"/>.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
        /// <returns>Returns the evaluation result of the testresult.</returns>
        public Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken)
        {
            // Check if all probes have been executed without exceptions
            if (context.TestResult.ProbeValues.Count(pv => pv.StatusId == (int)ProbeValueStatusEnum.Exception) > 0)
            {
                // Any probe in the Exception state ends evaluation before any values are looked
                // at, so an exception takes priority over the probe count and over value checks.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Exception,
                    Message = "At least one probe threw an exception.",
                    MessageId = 100
                });
            }

            // There must be at least two active probes to apply this test method
            if (context.TestResult.ProbeValues.Count < 2)
            {
                // Fewer than two probe values gives Inconclusive rather than Failed; this counts
                // every probe value, whatever its status.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Inconclusive,
                    Message = "There must be at least two probes to apply this test method.",
                    MessageId = 101
                });
            }

            // JSON                
            if (context.TestResult.ProbeValues.Count(pv => !string.IsNullOrWhiteSpace(pv.ValueJson)) >= 1)
            {
                // A single probe with JSON is enough to pick the tabular path; evaluateJsonAsync
                // then reports error 190 if any other probe lacks JSON.
                return evaluateJsonAsync(context);
            }

            // Scalar values                
            return evaluateScalarsAsync(context);
        }
        #endregion

        #region Scalars


        /// <summary>
        /// Each line counts the distinct values of one kind among successful probes, and the sum is
        /// the number of distinct values overall. For example, numerics 5, 5, 7 give 2 and fail,
        /// while 5, 5, 5 give 1 and pass. A numeric 5 and a boolean true also sum to 2 and fail.
        /// </summary>
        private static Task<EvaluateTestResult> evaluateScalarsAsync(TestContext context)
        {
            int scalarCountNumeric = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueNumeric.HasValue).Select(pv => pv.ValueNumeric.Value).GroupBy(v => v).Count();
            int scalarCountBoolean = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueBoolean.HasValue).Select(pv => pv.ValueBoolean).GroupBy(v => v).Count();
            int scalarCountDateTime = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueDateTime.HasValue).Select(pv => pv.ValueDateTime).GroupBy(v => v).Count();
            // Strings are counted only when no typed value is set, so a probe that carries both a
            // number and its string form is counted once, as a number.
            int scalarCountString = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => pv.ValueString != null && pv.ValueNumeric == null && pv.ValueBoolean == null && pv.ValueDateTime == null).Select(pv => pv.ValueString).GroupBy(v => v).Count();
            // A probe counts as the null value only when it has no typed value, a blank string,
            // and ValueFormatted exactly "NULL"; probes matching none of the five kinds add
            // nothing to the sum.
            int scalarCountNull = context.TestResult.ProbeValues.Where(pv => pv.StatusId == (int)ProbeValueStatusEnum.Success).Where(pv => string.IsNullOrWhiteSpace(pv.ValueString) && pv.ValueNumeric == null && pv.ValueBoolean == null && pv.ValueDateTime == null && pv.ValueFormatted == "NULL").Select(pv => pv.ValueFormatted).GroupBy(v => v).Count();
            int scalarCountSum = scalarCountNumeric + scalarCountBoolean + scalarCountDateTime + scalarCountString + scalarCountNull;

            // If there are no values, the test could not be evaluated
            if (scalarCountSum == 0)
            {
                // Reached when no successful probe produced a value of any recognised kind, for
                // example when all probes have a non-success status.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Failed,
                    Message = "The test couldn't be evaluated because there are no probe values.",
                    MessageId = 102
                });
            }

            // There is only one unique value over all probes
            if (scalarCountSum == 1)
            {
                // Exactly one distinct value across every kind means all successful probes agree.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Success
                });
            }


            // There are more unique values over all probes, the test is failed
            return Task.FromResult(new EvaluateTestResult
            {
                Status = TestResultStatusEnum.Failed,
                Message = "The test failed because the probe values are not equal.",
                MessageId = 103
            });
        }
        #endregion

        #region Tabular
        /// <summary>
        /// Runs the checks in a fixed order: all probes tabular, parse, same column count, same row
        /// count in flat mode, and same column kinds. Then it builds a row lookup per table and
        /// compares the rows key by key. Each early return gives an Error or Exception result with
        /// no defects.
        /// </summary>
        private Task<EvaluateTestResult> evaluateJsonAsync(TestContext context)
        {
            // Ensure that all probes contain tabular data
            if (context.TestResult.ProbeValues.Count(pv => !string.IsNullOrWhiteSpace(pv.ValueJson)) != context.TestResult.ProbeValues.Count)
            {
                // Mixing JSON and non-JSON probes is treated as a dimensionality mismatch.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Error,
                    Message = "The test couldn't be evaluated because the probes do not have the same dimensionality.",
                    MessageId = 190
                });
            }

            // Each JSON value becomes a DataTable tagged with its probe ids; later steps read
            // ProbeValueId from these tags to attribute defects.
            List<DataTable> tables = null;
            try
            {
                tables = context.TestResult.ProbeValues.Select(pv =>
                {
                    var def = pv.ValueJson.FromJson();
                    // Stored as extended properties because the later loop only has the table and
                    // its index, and it unboxes ProbeValueId as long.
                    def.ExtendedProperties["ProbeValueId"] = pv.ProbeValueId;
                    def.ExtendedProperties["ProbeId"] = pv.ProbeId;
                    return def;
                }).ToList();
            }
            catch (ConversionException ex)
            {
                // Only ConversionException is caught here, so any other parse failure propagates
                // to the caller.
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Exception,
                    Message = "The Test-Evaluation threw an unhandled exception!",
                    MessageId = 100,
                    Exception = ex
                });
            }

            // Has the array datatables or single datatable's?
            bool jsonContainsDataTable = tables.SelectMany(tbl => tbl.Columns.OfType<DataColumn>()).Any(col => col.ExtendedProperties["KeyOrdinal"] != null);

            // All probes must contain datatables of the same dimensionality

            // Check datatables in the array have the number columns
            int numberOfColumns = tables.GroupBy(tbl => tbl.Columns.Count).Count();
            // More than one distinct column count among the tables means they cannot be compared
            // column by column.
            if (numberOfColumns > 1)
            {
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Error,
                    Message = "The test couldn't be evaluated because the probes do not have the same dimensionality.",
                    MessageId = 190
                });
            }

            // Check number of rows
            if (!jsonContainsDataTable)
            {
                // Row counts are checked only in flat mode, where rows are paired by position; in
                // keyed mode, differing row counts show up as missing-key defects instead.
                int numberOfRows = tables.GroupBy(tbl => tbl.Rows.Count).Count();
                if (numberOfRows > 1)
                {
                    return Task.FromResult(new EvaluateTestResult
                    {
                        Status = TestResultStatusEnum.Error,
                        Message = "The test couldn't be evaluated because the probes do not have the same dimensionality.",
                        MessageId = 190
                    });
                }
            }


            // All projected fields that are in the same location must have the same datatype
            var projectedFieldTypeMap = tables.Select(tbl =>
            {
                // Maps each column to a coarse kind, so that numeric columns of different CLR
                // types count as the same kind for the type check.
                var fieldTypes = tbl.Columns.OfType<DataColumn>().Select(col =>
                {
                    if (col.DataType == typeof(string)) return "STRING";
                    if (col.DataType == typeof(DateTime)) return "DATETIME";
                    if (col.DataType == typeof(bool)) return "BOOLEAN";
                    // IsNumber is an extension on Type; anything not matched above or here falls
                    // into UNKNOWN, and two UNKNOWN columns still pass the check.
                    if (col.DataType.IsNumber()) return "NUMBER";

                    return "UNKNOWN";
                }).ToList();

                return fieldTypes;
            }).ToList();

            // Indexing by the first table's column count is valid because the column-count check
            // above guarantees every table has the same count.
            for (var colIndex = 0; colIndex < projectedFieldTypeMap[0].Count; colIndex++)
            {
                // Per column position, it counts how many different kinds appear across probes;
                // for example, STRING in one probe and NUMBER in another gives 2 and error 191.
                int uniqueFieldTypeCount = projectedFieldTypeMap.Select(tbl => tbl[colIndex]).Distinct().Count();
                if (uniqueFieldTypeCount > 1)
                {
                    return Task.FromResult(new EvaluateTestResult
                    {
                        Status = TestResultStatusEnum.Error,
                        Message = "The test couldn't be evaluated because the columns of the probes do not have the same datatype.",
                        MessageId = 191
                    });
                }
            }


            // Compare each datarow with each other

            var defects = new List<TestResultDefect>();
            // One statistic per pair of code and probe value; Total counts every defect found,
            // while Stored counts only those kept in defects.
            var defectStats = new List<TestResultDefectStats>();

            // Retrieve data protection level
            var parameter = getParameter(context.TestResult, "DataProtection");
            // Upper-cased so the comparisons below are case-insensitive against the list keys; a
            // blank or missing parameter falls back to KEYVALUES.
            string dataProtectionLevel = !string.IsNullOrWhiteSpace(parameter?.ValueString) ? parameter.ValueString.ToUpper() : DEFAULT_4DATA_PROTECTION_LEVEL;

            // Retrieve MaxDefectsStoredDifferences
            var maxDefectsStoredParameter = getParameter(context.TestResult, "MaxDefectsStoredDifferences");
            // The numeric parameter value is truncated to int; a missing parameter or missing
            // value gives the default of 100.
            var _4StoreDiff = (int)(maxDefectsStoredParameter?.ValueNumeric ?? DEFAULT_4STORE_DIFF);
            // The -1 sentinel becomes int.MaxValue, so the current >= threshold check below never
            // trips.
            _4StoreDiff = _4StoreDiff == -1 ? int.MaxValue : _4StoreDiff;

            // Retrieve MaxDefectsStoredMissingKeys
            var maxDefectsStoredMissingKeysParameter = getParameter(context.TestResult, "MaxDefectsStoredMissingKeys");
            // Same resolution as the difference cap, for the missing-key cap.
            var _4StoreMissingKeys = (int)(maxDefectsStoredMissingKeysParameter?.ValueNumeric ?? DEFAULT_4STORE_MISSINGKEYS);
            _4StoreMissingKeys = _4StoreMissingKeys == -1 ? int.MaxValue : _4StoreMissingKeys;

            // With no persistence, both caps become 0, so no defect is stored, but Total is still
            // counted and the test can still fail.
            if (dataProtectionLevel == "NOPERSISTENCE")
            {
                _4StoreDiff = 0;
                _4StoreMissingKeys = 0;
            }

            // Statistics thresholds
            var defectsThresholdByCode = new Dictionary<int, int?>
            {
                [103] = _4StoreDiff,
                [104] = _4StoreMissingKeys
            };

            // One Hashtable per table, in the same order as tables, mapping a row key string to
            // its DataRow; the comparison loop relies on index i in both lists being the same
            // probe.
            var tableHashedList = new List<Hashtable>();
            
            if (jsonContainsDataTable)
            {
                // Table
                foreach (DataTable tbl in tables)
                {
                    // Takes the columns with a KeyOrdinal, unboxes the ordinal as long, and sorts
                    // by it, so the composite key is built in ordinal order whatever the column
                    // positions are.
                    var keyColumns = tbl.Columns.OfType<DataColumn>().Select(col => new { Column = col, ColumnOrdinal = col.ExtendedProperties["KeyOrdinal"] }).Where(colInfo => colInfo.ColumnOrdinal != null).Select(colInfo => new { ColumnInfo = colInfo.Column, ColumnOrdinal = (long)colInfo.ColumnOrdinal }).OrderBy(colInfo => colInfo.ColumnOrdinal).ToList();

                    if (keyColumns.Count == 0)
                    {
                        // In keyed mode, a table without key columns aborts the whole evaluation
                        // with an exception, not a result.
                        throw new Exception("There must be at least one identity-column defined in every probe.");
                    }

                    var tableHashed = new Hashtable();
                    foreach (DataRow row in tbl.Rows.OfType<DataRow>())
                    {
                        // Joins the key values in ordinal order with "|"; for example, key values
                        // 42 and "A" give "42|A". Values are appended through their string form.
                        var stringBuilder = new StringBuilder();

                        for (var colIndex = 0; colIndex < keyColumns.Count; colIndex++)
                        {
                            var kc = keyColumns[colIndex];
                            var kv = row[kc.ColumnInfo];

                            if (colIndex > 0)
                            {
                                stringBuilder.Append("|");
                            }

                            stringBuilder.Append(kv);
                        }

                        var keyComposite = stringBuilder.ToString();
                        // A repeated composite key in one probe makes row matching ambiguous, so
                        // evaluation stops with error 190 and the key in the message.
                        if (tableHashed.ContainsKey(keyComposite))
                        {
                            return Task.FromResult(new EvaluateTestResult
                            {
                                Status = TestResultStatusEnum.Error,
                                Message = "The test couldn't be evaluated because the key '" + keyComposite + "' occurs more than once in a probe.",
                                MessageId = 190
                            });
                        }
                        tableHashed.Add(keyComposite, row);
                    }

                    tableHashedList.Add(tableHashed);
                }
            }
            else
            {
                // Flat
                foreach (DataTable tbl in tables)
                {
                    // In flat mode, the row's position as a string ("0", "1", …) is the key, so
                    // rows pair up by order and the key can later be parsed back to the row index.
                    var tableHashed = new Hashtable();

                    long rowIndex = 0;
                    foreach (DataRow row in tbl.Rows.OfType<DataRow>())
                    {
                        tableHashed.Add(rowIndex.ToString(), row);
                        rowIndex++;
                    }

                    tableHashedList.Add(tableHashed);
                }
            }

            

            // Test for differences
            foreach (var key in tableHashedList.SelectMany(tableHashed => tableHashed.Keys.OfType<string>()).Distinct().ToList())
            {
                // Reset for each key, so the reference row is always taken from the earliest probe
                // that contains that key.
                DataRow firstRow = null;

                for (int refTableIndex = 0; refTableIndex < tableHashedList.Count; refTableIndex++)
                {
                    var refTableHashed = tableHashedList[refTableIndex];
                    var refTable = tables[refTableIndex];
                    // Unboxes the id set during parsing; defects and statistics are attributed to
                    // the probe being checked, not to the reference.
                    long probeValueId = (long)refTable.ExtendedProperties["ProbeValueId"];

                    // Table contains key?
                    if (!refTableHashed.ContainsKey(key))
                    {
                        // Limit the amount of defects stored
                        var statistic = defectStats.FirstOrDefault(g => g.Code == 104 && g.ProbeValueId == probeValueId);
                        // Finds or creates this probe's missing-key statistic, so a cap applies
                        // separately to each probe value.
                        if (statistic == null)
                        {
                            statistic = new TestResultDefectStats { Code = 104, ProbeValueId = probeValueId };
                            defectStats.Add(statistic);
                        }

                        // The count before incrementing decides storage; with a cap of 100,
                        // defects numbered 0–99 are stored and the 101st, with current 100, is
                        // only counted.
                        int current = statistic.Total;
                        statistic.Total++;


                        if (defectsThresholdByCode[104] != null && current >= defectsThresholdByCode[104])
                        {
                            // Skips to the next table for this key without storing the defect;
                            // Total has already been incremented.
                            continue;
                        }

                        // Create defect
                        var defect = new TestResultDefect
                        {
                            ProbeValueId = probeValueId,
                            Location = new List<long> { refTableIndex },
                            Key = key,
                            Message = "The key '" + key + "' was not found!",
                            Code = 104
                        };

                        // Store optionally additional details

                        // Store row containing the key
                        if (dataProtectionLevel == "KEYVALUES")
                        {
                            // The key came from the union, so at least one table holds it; the
                            // first such table supplies the row shown in the details.
                            var sourceRow = ((DataRow)tableHashedList.FirstOrDefault(th => th.Keys.OfType<string>().Contains(key))[key]);
                            var detailsJObj = new JObject
                            {
                                ["row"] = new JObject
                                {
                                    ["fields"] = new JArray(sourceRow.Table.Columns.OfType<DataColumn>().Select(c => JToken.FromObject(c.ColumnName))),
                                    ["values"] = new JArray(sourceRow.ItemArray.Select(val => JToken.FromObject(val)))
                                }
                            };

                            // Details are attached only at KEYVALUES; at KEY and KEYCOLUMNS, a
                            // missing-key defect carries only its location and key.
                            defect.DetailsJson = detailsJObj.ToString();
                        }

                        defects.Add(defect);
                        // Counted only after the defect is actually added, so Stored never exceeds
                        // the cap.
                        statistic.Stored++;
                    }
                    else
                    {
                        // The first table holding the key provides the reference and is never
                        // compared with itself.
                        var subjectRow = ((DataRow)refTableHashed[key]);

                        if (firstRow == null)
                        {
                            firstRow = subjectRow;
                            continue;
                        }
                        else
                        {
                            // Compares cell by cell with object.Equals on the boxed values; each
                            // unequal column yields its own defect, so one row can produce
                            // several.
                            for (var colIndex = 0; colIndex < firstRow.ItemArray.Length; colIndex++)
                            {
                                var val1 = firstRow[colIndex];
                                var val2 = subjectRow[colIndex];

                                if (!val2.Equals(val1))
                                {
                                    // Limit the amount of defects stored
                                    var statistic = defectStats.FirstOrDefault(g => g.Code == 103 && g.ProbeValueId == probeValueId);
                                    // Difference statistics are kept apart from missing-key
                                    // statistics, with their own cap per probe value.
                                    if (statistic == null)
                                    {
                                        statistic = new TestResultDefectStats { Code = 103, ProbeValueId = probeValueId };
                                        defectStats.Add(statistic);
                                    }

                                    int current = statistic.Total;
                                    statistic.Total++;
                                    if (defectsThresholdByCode[103] != null && current >= defectsThresholdByCode[103])
                                    {
                                        // Here continue moves on to the next column, not the next
                                        // table, so the remaining cells of this row are still
                                        // counted.
                                        continue;
                                    }

                                    // Create defect
                                    var defect = new TestResultDefect
                                    {
                                        ProbeValueId = probeValueId,
                                        Message = "The value of the cell doesn't match the values of the same cells in the other probes!",
                                        Code = 103
                                    };

                                    if (!jsonContainsDataTable)
                                    {
                                        // Flat keys are row positions, so parsing restores the row
                                        // index; the location becomes table index, column index,
                                        // row index.
                                        var index = long.Parse(key);

                                        defect.Location = new List<long> { refTableIndex, colIndex, index };
                                    }
                                    else
                                    {
                                        // In keyed mode, the row is identified by the composite
                                        // key, so the location holds only the table and column.
                                        defect.Location = new List<long> { refTableIndex, colIndex };
                                        defect.Key = key;
                                    }

                                    // Store optionally additional details
                                    if (dataProtectionLevel == "KEYCOLUMNS" || dataProtectionLevel == "KEYVALUES")
                                    {
                                        var csvDefJobj = new JObject
                                        {
                                            ["field"] = refTable.Columns[colIndex].ColumnName
                                        };

                                        if (dataProtectionLevel == "KEYVALUES")
                                        {
                                            csvDefJobj.Add("refValue", JToken.FromObject(val1));
                                            csvDefJobj.Add("value", JToken.FromObject(val2));

                                            var csvJobj = new JObject
                                            {
                                                ["fields"] = new JArray(subjectRow.Table.Columns.OfType<DataColumn>().Select(c => JToken.FromObject(c.ColumnName))),
                                                ["values"] = new JArray(subjectRow.ItemArray.Select(val => JToken.FromObject(val)))
                                            };

                                            csvDefJobj.Add("row", csvJobj);
                                        }

                                        defect.DetailsJson = csvDefJobj.ToString();
                                    }

                                    defects.Add(defect);
                                    // Incremented alongside the Add, keeping Stored equal to the
                                    // defects actually kept for this probe and code.
                                    statistic.Stored++;
                                }
                            }
                        }
                    }
                }
            }


            // Determine test state
            int? countDefects = defectStats?.Sum(d => d.Total);
            // The failure decision uses Total rather than the stored defects, so a run whose
            // defects were all capped or suppressed still fails.
            if (countDefects != null && countDefects > 0)
            {
                return Task.FromResult(new EvaluateTestResult
                {
                    Status = TestResultStatusEnum.Failed,
                    Message = "The test failed because the probe values are not equal.",
                    MessageId = 103,
                    Defects = defects,
                    DefectStats = defectStats
                });
            }

            // Reached only when no key was missing in any probe and every compared cell matched
            // its reference.
            return Task.FromResult(new EvaluateTestResult { Status = TestResultStatusEnum.Success });
        }

        #endregion

        #region Helper
        /// <summary>
        /// Resolves a parameter by unique name, case-insensitive, through ParameterDefinitions. It
        /// throws NotExistsException when the name is not defined here. It returns null when the
        /// test has no value for that definition, which callers treat as "use the default".
        /// </summary>
        private TestParameter getParameter(TestResult testResult, string uniqueName)
        {
            // Get parameter
            var id = ParameterDefinitions.FirstOrDefault(pd => pd.UniqueName.Equals(uniqueName, StringComparison.InvariantCultureIgnoreCase))?.Id;
            if (id == null || id == Guid.Empty)
            {
                throw new NotExistsException();
            }

            // Matches on the definition Id rather than the name, so test parameters are tied to
            // the Guid values above.
            return testResult.Test.Parameters.FirstOrDefault(p => p.MethodParameterId.Equals(id));
        }
        #endregion
    }
}
