/*
 * Turns one stored test result into an XLSX workbook and returns it as bytes.
 * ExportTestResultAsXlsxAsync loads the result, adds an overview sheet, then adds one sheet per
 * defect-statistics entry. Rule-based tests go through buildTestRuleDefectSheetAsync once each
 * entry has its rule attached; all other tests go through buildDefectSheetAsync. Both sheet
 * builders write label/value metadata rows, then pass the matching defects to buildDataTableAsync,
 * which pivots them into one row per record key. renderDataTableAsync then writes that table below
 * the metadata, with the row position shared as a ref counter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public partial class ExportService : IExportService
    {
        /// <summary>
        /// Injected collaborators: the logger for progress and failures, and the two services used
        /// to load the test result, its probes, rules and datasources.
        /// </summary>
        private readonly ILogger logger;
        private readonly ITestService testService;
        private readonly IDatasourceService datasourceService;

        public ExportService(ILogger logger, ITestService testService, IDatasourceService datasourceService)
        {
            this.logger = logger;
            this.testService = testService;
            this.datasourceService = datasourceService;
        }

        /// <summary>
        /// Returns the complete XLSX file as a byte array. Any failure is logged with the test
        /// result id and rethrown unchanged, so callers still see the original exception and stack
        /// trace.
        /// </summary>
        public async Task<byte[]> ExportTestResultAsXlsxAsync(long testResultId)
        {
            logger.Information("Exporting testresults {TestResultId} to XLSX file.", testResultId);
            try
            {
                // The result is loaded once, and the shown code reads its Test, DefectStats,
                // Defects and ProbeValues from it, so every sheet below works from this single
                // snapshot.
                var testResult = await testService.GetTestResultByIdAsync(testResultId, true);

                // Create a sheet for each defect
                var workbook = new XSSFWorkbook();

                // Overview
                await buildOverviewAsync(workbook, testResult);

                // Check if it's a testrule-test
                if (testResult.Test.Method.UniqueName == "TestRules")
                {
                    // Rules are fetched for the whole test in one call, then matched to each entry
                    // by id. The match must be assigned before the sheet is built, because
                    // buildTestRuleDefectSheetAsync reads TestRule.Name and Description straight
                    // away.
                    var rules = await testService.GetRulesOfTestAsync(testResult.TestId);
                    foreach (var defectStats in testResult.DefectStats)
                    {
                        // FirstOrDefault leaves TestRule null when no rule carries this id.
                        defectStats.TestRuleResult.TestRule = rules.FirstOrDefault(r => r.TestRuleId.Equals(defectStats.TestRuleResult.TestRuleId));
                        await buildTestRuleDefectSheetAsync(workbook, testResult, defectStats);
                    }
                }
                else
                {
                    // For non-rule tests each statistics entry becomes its own sheet, and sheets
                    // appear in the order DefectStats lists them.
                    foreach (var defectStats in testResult.DefectStats)
                    {
                        await buildDefectSheetAsync(workbook, testResult, defectStats);
                    }
                }

                // The second argument to Write keeps the memory stream open after writing, so its
                // buffer can still be copied out with ToArray.
                using (var ms = new MemoryStream())
                {
                    workbook.Write(ms, true);
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms.ToArray();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Couldn't export testresult {TestResultId} to XLSX file because of an unhandled exception!", testResultId);
                throw;
            }
        }

        /// <summary>
        /// Maps a numeric defect code to a readable label, and the label depends on the test
        /// method: 103 means "Differences" for the equality methods but "Too long" for
        /// QueryDuration. Method names are compared case-insensitively. An unknown method or code
        /// yields an empty string, which buildDefectSheetAsync then uses as an empty defect part of
        /// the sheet name.
        /// </summary>
        private string translateDefectName(TestResult testResult, int code)
        {
            if (testResult.Test.Method.UniqueName.Equals("ExactEqual", StringComparison.CurrentCultureIgnoreCase)
                || testResult.Test.Method.UniqueName.Equals("NotEqual", StringComparison.CurrentCultureIgnoreCase)
                || testResult.Test.Method.UniqueName.Equals("ApproxEqual", StringComparison.CurrentCultureIgnoreCase))
            {
                switch (code)
                {
                    case 100:
                        return "Exception";
                    case 101:
                        return "Too less probes";
                    case 102:
                        return "No probe values";
                    case 103:
                        return "Differences";
                    case 104:
                        return "Missing Keys";
                    case 190:
                        return "Different dimensionality";
                    case 191:
                        return "Different datatypes";
                }
            }
            else if (testResult.Test.Method.UniqueName.Equals("QueryDuration", StringComparison.CurrentCultureIgnoreCase))
            {
                switch (code)
                {
                    case 100:
                        return "Exception";
                    case 101:
                        return "Too less probes";
                    case 102:
                        return "No probe values";
                    case 103:
                        return "Too long";
                }
            }
            else if (testResult.Test.Method.UniqueName.Equals("SchemaDrift", StringComparison.CurrentCultureIgnoreCase))
            {
                switch (code)
                {
                    case 100:
                        return "Exception";
                    case 101:
                        return "No previous run";
                    case 102:
                        return "Schema changed";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Creates a fresh set of named cell styles in the given workbook and returns them keyed by
        /// name. The builders look styles up with the indexer, so asking for a key that is not
        /// added here throws. The method is called once per defect sheet, so each sheet adds its
        /// own copies of these styles to the workbook.
        /// </summary>
        private Dictionary<string, ICellStyle> buildStyles(IWorkbook workbook)
        {
            var styles = new Dictionary<string, ICellStyle>();
            var dataFormat = workbook.CreateDataFormat();

            // Default
            var defaultStyle = workbook.CreateCellStyle();
            defaultStyle.Alignment = HorizontalAlignment.Left;
            styles.Add("Default", defaultStyle);

            // TextWrapped
            var textWrappedStyle = workbook.CreateCellStyle();
            textWrappedStyle.Alignment = HorizontalAlignment.Left;
            textWrappedStyle.VerticalAlignment = VerticalAlignment.Top;
            textWrappedStyle.WrapText = true;
            styles.Add("TextWrapped", textWrappedStyle);

            // Percentage
            var pctStyle = workbook.CreateCellStyle();
            pctStyle.Alignment = HorizontalAlignment.Left;
            // The percent format multiplies the stored number by 100 for display, so a stored
            // value of 0.05 shows as 5.000%.
            pctStyle.DataFormat = dataFormat.GetFormat("0.000%");
            styles.Add("Percentage", pctStyle);

            // Header
            var headerStyle = workbook.CreateCellStyle();
            var headerFont = workbook.CreateFont();
            headerFont.IsBold = true;
            headerStyle.SetFont(headerFont);
            headerStyle.Alignment = HorizontalAlignment.Left;
            styles.Add("Header", headerStyle);

            // DateTime
            var dateTimeStyle = workbook.CreateCellStyle();
            // Dates are shown day first with a 24-hour clock.
            dateTimeStyle.DataFormat = dataFormat.GetFormat("dd.MM.yyyy HH:mm:ss");
            dateTimeStyle.Alignment = HorizontalAlignment.Left;
            styles.Add("DateTime", dateTimeStyle);

            // Title
            var titleStyle = workbook.CreateCellStyle();
            var titleFont = workbook.CreateFont();
            titleFont.IsBold = true;
            titleFont.FontHeight = 14;
            titleFont.Underline = FontUnderlineType.Single;
            titleStyle.SetFont(titleFont);
            titleStyle.Alignment = HorizontalAlignment.Left;
            styles.Add("Title", titleStyle);

            // Subtitle
            var subtitleStyle = workbook.CreateCellStyle();
            var subtitleFont = workbook.CreateFont();
            subtitleFont.IsBold = true;
            subtitleFont.FontHeight = 12;
            subtitleFont.Underline = FontUnderlineType.Single;
            subtitleStyle.SetFont(subtitleFont);
            subtitleStyle.Alignment = HorizontalAlignment.Left;
            styles.Add("Subtitle", subtitleStyle);

            return styles;
        }

        /// <summary>
        /// Builds one sheet for a non-rule defect code on one probe value. It resolves the probe
        /// and datasource names, derives a unique sheet name of at most 31 characters, writes the
        /// metadata rows, then renders the defect table. Any exception is wrapped with the defect
        /// code and test result id.
        /// </summary>
        private async Task buildDefectSheetAsync(IWorkbook workbook, TestResult testResult, TestResultDefectStats stats)
        {
            try
            {
                logger.Verbose("Building defect-sheet of defect-code {DefectCode} for testresult {TestResultId}.", stats.Code, testResult.TestResultId);

                // Check probetype and get parameters
                var probeName = string.Empty;
                var probeId = 0;
                var sheetName = string.Empty;
                var dataSourceName = string.Empty;
                var dataSourceIdentifier = string.Empty;
                // The statistics entry points at one probe value. Its probe decides whether names
                // come from a dynamic probe and its datasource, or from a static probe.
                var probeValue = testResult.ProbeValues.FirstOrDefault(pv => pv.ProbeValueId.Equals(stats.ProbeValueId));
                if (probeValue.Probe.Type.Equals("DYNAMIC", StringComparison.CurrentCultureIgnoreCase))
                {
                    var tuple = await testService.GetDynamicProbeByIdAsync(probeValue.ProbeId);
                    var dynamicProbe = tuple.Item2;
                    // The datasource is attached to the dynamic probe before its Name is read two
                    // lines below. tuple.Item2 is that same probe object, so the attachment is
                    // what makes tuple.Item2.Datasource available there.
                    var datasource = await datasourceService.GetDatasourceByIdAsync(tuple.Item2.DatasourceId);
                    dynamicProbe.Datasource = datasource;
                    probeId = tuple.Item1.ProbeId;
                    probeName = tuple.Item1.Name;
                    dataSourceIdentifier = tuple.Item2.DatasourceId.ToString();
                    dataSourceName = tuple.Item2.Datasource.Name;
                }
                else
                {
                    var tuple = await testService.GetStaticProbeByIdAsync(probeValue.ProbeId);
                    probeId = tuple.Item1.ProbeId;
                    probeName = tuple.Item1.Name;
                    // Static probes have no datasource, so the literal STATIC serves both as the
                    // name and as the fallback identifier.
                    dataSourceIdentifier = "STATIC";
                    dataSourceName = "STATIC";
                }

                // Create a sheet for each defect
                sheetName = translateDefectName(testResult, stats.Code.Value);
                // Removes every character that is not an ASCII letter, digit or whitespace. If
                // nothing is left, the id is used instead, so each part of the sheet name is
                // non-empty except possibly the defect label.
                dataSourceName = Regex.Replace(dataSourceName, @"[^0-9a-zA-Z\s]+", "");
                if (string.IsNullOrEmpty(dataSourceName))
                    dataSourceName = dataSourceIdentifier;
                probeName = Regex.Replace(probeName, @"[^0-9a-zA-Z\s]+", "");
                if (string.IsNullOrEmpty(probeName))
                    probeName = probeId.ToString();
                sheetName = Regex.Replace(sheetName, @"[^0-9a-zA-Z\s]+", "");
                var defectName = sheetName;
                sheetName = $"{defectName} - {probeName} - {dataSourceName}";
                // Excel limits sheet names to 31 characters. Example: "Differences - Sales Revenue
                // Monthly - Warehouse" has 47 characters, so the name falls back to ids, such as
                // "Differences - 42 - 7" with 20 characters. If even the id form is too long, it
                // is cut at 31.
                if (sheetName.Length > 31)
                    sheetName = $"{defectName} - {probeId} - {dataSourceIdentifier}";
                if (sheetName.Length > 31)
                    sheetName = sheetName.Substring(0, 31);
                var baseSheetName = sheetName;
                // Each sheet name in the workbook must be unique. Several entries can share a
                // defect, probe and datasource name, so " (2)", " (3)" and so on are appended. The
                // base is shortened first to stay within 31: a 31-character base keeps its first
                // 27 characters plus " (2)".
                for (var n = 2; workbook.GetSheet(sheetName) != null; n++)
                {
                    var suffix = $" ({n})";
                    sheetName = baseSheetName.Substring(0, Math.Min(baseSheetName.Length, 31 - suffix.Length)) + suffix;
                }
                var sheet = workbook.CreateSheet(sheetName);

                // Build styles
                var styles = buildStyles(workbook);

                // Only defects with the same code and the same probe value belong on this sheet.
                var defects = testResult.Defects.Where(d => stats.Code.Equals(d.Code) && d.ProbeValueId.Equals(stats.ProbeValueId)).ToList();

                // 1. Write the metadata to the sheet
                var rowIndex = 0;

                // Title - The sheetname
                var row = sheet.CreateRow(rowIndex);
                // The title repeats the final sheet name, including any " (n)" suffix added above.
                row.CreateCell(0).SetCellValue(sheet.SheetName);
                row.GetCell(0).CellStyle = styles["Title"];
                rowIndex++;

                // Probename
                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Probe:");
                row.CreateCell(1).SetCellValue(probeName);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                // Datasource
                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Datasource:");
                row.CreateCell(1).SetCellValue(dataSourceName);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                // DefectCode
                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Defect Code:");
                // Value is read without a null check here, and translateDefectName above also
                // receives stats.Code.Value.
                row.CreateCell(1).SetCellValue(stats.Code.Value);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                // Number of defects
                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Total defects:");
                row.CreateCell(1).SetCellValue(stats.Total);
                row.GetCell(1).CellStyle = styles["Default"];
                // A note row and an empty row are only written when fewer defects were stored than
                // found. Otherwise rowIndex stays on the Total defects row (index 4).
                // renderDataTableAsync then leaves row 5 empty, puts the header on row 6 and data
                // from row 7.
                if (stats.Total > stats.Stored)
                {
                    rowIndex++;
                    row = sheet.CreateRow(rowIndex);
                    var description = $"There was a total of {stats.Total} rule breaches. But the testcase was configured to store and display not more than {stats.Stored} of them.";
                    row.CreateCell(0).SetCellValue(description);
                    row.GetCell(0).CellStyle = styles["Default"];

                    var numOfColumns = 7; //FIXED to 7 columns
                    var rangeAddress = new CellRangeAddress(rowIndex, rowIndex, 0, numOfColumns - 1);
                    sheet.AddMergedRegion(rangeAddress);

                    rowIndex++;
                    sheet.CreateRow(rowIndex);
                }

                // These columns are sized to the metadata labels and values now.
                // renderDataTableAsync sizes every table column again after writing data.
                sheet.AutoSizeColumn(0);
                sheet.AutoSizeColumn(1);

                // Build datatable with defect-values
                var dataTable = await buildDataTableAsync(testResult, defects, stats);

                // 2. Write defects
                await renderDataTableAsync(sheet, styles, ref rowIndex, dataTable);

            }
            catch (Exception e)
            {
                throw new Exception($"An exception occured while building the defect-sheet of defect-code {stats.Code} for testresult {testResult.TestResultId}!", e);
            }
        }

        /// <summary>
        /// Builds one sheet for a test rule's result. The sheet is named after the rule and shows
        /// the rule's success figures and fault tolerance before the table of failing records. Any
        /// exception is wrapped with the defect code and test result id.
        /// </summary>
        private async Task buildTestRuleDefectSheetAsync(IWorkbook workbook, TestResult testResult, TestResultDefectStats stats)
        {
            try
            {
                logger.Verbose("Building defect-sheet of rule {Rule} for testresult {TestResultId}.", stats.TestRuleResult.TestRule.Name, testResult.TestResultId);

                // Create a sheet for each defect
                var sheetName = Regex.Replace(stats.TestRuleResult.TestRule.Name, @"[\\/?*\[\]:]+", "").Trim('\'');
                if (string.IsNullOrWhiteSpace(sheetName) || sheetName.Length > 31)
                    sheetName = stats.TestRuleResult.TestRule.TestRuleId.ToString();
                var sheet = workbook.CreateSheet(sheetName);

                // Build styles
                var styles = buildStyles(workbook);

                // Defects are matched here by the rule result id, not by code and probe value as
                // on the other sheet type.
                var defects = testResult.Defects.Where(d => d.TestRuleResultId.Equals(stats.TestRuleResultId)).ToList();

                // 1. Write the metadata to the sheet
                var rowIndex = 0;

                // Title - The sheetname
                var row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue(stats.TestRuleResult.TestRule.Name);
                row.GetCell(0).CellStyle = styles["Title"];
                // An optional description gets its own wrapped row, merged across columns A and B
                // and 60 points high, so longer text stays readable without widening column A.
                if (!string.IsNullOrWhiteSpace(stats.TestRuleResult.TestRule.Description))
                {
                    rowIndex++;
                    row = sheet.CreateRow(rowIndex);
                    row.CreateCell(0).SetCellValue(stats.TestRuleResult.TestRule.Description);
                    row.GetCell(0).CellStyle = styles["TextWrapped"];
                    row.HeightInPoints = 60;
                    var rangeAddress = new CellRangeAddress(rowIndex, rowIndex, 0, 1);
                    sheet.AddMergedRegion(rangeAddress);
                }
                rowIndex++;

                // Information about testrule-defect
                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Successrate:");
                // Shown with the percent format, so a stored 0.9875 displays as 98.750%.
                row.CreateCell(1).SetCellValue((double)stats.TestRuleResult.Successrate);
                row.GetCell(1).CellStyle = styles["Percentage"];
                rowIndex++;

                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Total Records Checked:");
                row.CreateCell(1).SetCellValue(stats.TestRuleResult.Processed);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Successful:");
                row.CreateCell(1).SetCellValue(stats.TestRuleResult.Succeeded);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                row = sheet.CreateRow(rowIndex);
                row.CreateCell(0).SetCellValue("Failed:");
                row.CreateCell(1).SetCellValue(stats.TestRuleResult.Failures);
                row.GetCell(1).CellStyle = styles["Default"];
                rowIndex++;

                row = sheet.CreateRow(rowIndex);
                // Absolute tolerance is shown as a whole row count. Relative tolerance is divided
                // by 100 because the percent format multiplies by 100 again: a stored 5 becomes
                // 0.05 and displays as 5.000%. For any other type the row stays empty but still
                // occupies this index.
                if (stats.TestRuleResult.FaultToleranceType == FaultToleranceType.AbsoluteRows)
                {
                    row.CreateCell(0).SetCellValue("Fault Tolerance (rows):");
                    row.CreateCell(1).SetCellValue((int)stats.TestRuleResult.FaultTolerance);
                    row.GetCell(1).CellStyle = styles["Default"];
                }
                else if (stats.TestRuleResult.FaultToleranceType == FaultToleranceType.RelativePercentage)
                {
                    row.CreateCell(0).SetCellValue("Fault Tolerance:");
                    row.CreateCell(1).SetCellValue((double)stats.TestRuleResult.FaultTolerance / 100);
                    row.GetCell(1).CellStyle = styles["Percentage"];
                }
                // Unlike the other sheet type, no empty row is added after this note.
                // renderDataTableAsync adds the single empty row before the header.
                if (stats.Total > stats.Stored)
                {
                    rowIndex++;
                    row = sheet.CreateRow(rowIndex);
                    var description = $"There was a total of {stats.Total} rule breaches. But the testcase was configured to store and display not more than {stats.Stored}.";
                    row.CreateCell(0).SetCellValue(description);
                    row.GetCell(0).CellStyle = styles["TextWrapped"];
                    row.HeightInPoints = 45;
                    var rangeAddress = new CellRangeAddress(rowIndex, rowIndex, 0, 1);
                    sheet.AddMergedRegion(rangeAddress);
                }

                sheet.AutoSizeColumn(0);
                sheet.AutoSizeColumn(1);

                // Build datatable with defect-values
                var dataTable = await buildDataTableAsync(testResult, defects, stats);

                // 2. Write defects
                await renderDataTableAsync(sheet, styles, ref rowIndex, dataTable);

            }
            catch (Exception e)
            {
                throw new Exception($"An exception occured while building the testrule-defect-sheet of defect-code {stats.Code} for testresult {testResult.TestResultId}!", e);
            }
        }

        /// <summary>
        /// Pivots the defects into a string-typed DataTable with one row per record key and one
        /// column per field named in the defects' JSON details. No defects give an empty table with
        /// no columns, which renderDataTableAsync skips. The result is already complete, so it is
        /// wrapped with Task.FromResult.
        /// </summary>
        private Task<DataTable> buildDataTableAsync(TestResult testResult, List<TestResultDefect> defects, TestResultDefectStats stats)
        {
            var dataTable = new DataTable();

            if (defects.Count > 0)
            {
                // Add key column
                dataTable.Columns.Add("__Key", typeof(string));

                // Add all data columns
                foreach (var defect in defects)
                {
                    var key = defect.Key;
                    if (string.IsNullOrWhiteSpace(key))
                        key = defect.Location[2].ToString();

                    // The existing rows are scanned for the key, so defects sharing a key fill one
                    // row. Example: two defects keyed K1 for fields Amount and Date produce one
                    // row with both columns set.
                    var row = dataTable.Rows.Cast<DataRow>().FirstOrDefault(r => r["__Key"].Equals(key));
                    if (row == null)
                    {
                        row = dataTable.NewRow();
                        row["__Key"] = key;
                        dataTable.Rows.Add(row);
                    }

                    if (!string.IsNullOrWhiteSpace(defect.DetailsJson))
                    {
                        var details = JObject.Parse(defect.DetailsJson);
                        if (details["field"] != null)
                        {
                            var field = details["field"].ToString();
                            // A column is created the first time a field name appears. Rows added
                            // earlier hold DBNull in it, and renderDataTableAsync writes those as
                            // empty cells.
                            var column = dataTable.Columns[field] ?? dataTable.Columns.Add(field, typeof(string));

                            if (details["value"] != null)
                            {
                                var value = details["value"].ToString();
                                // A later defect for the same key and field overwrites this value.
                                row[field] = value;
                            }
                            if (details["refValue"] != null)
                            {
                                var refValue = details["refValue"].ToString();
                                var refField = field + " - REFERENCE";
                                if (dataTable.Columns[refField] == null)
                                    dataTable.Columns.Add(refField).SetOrdinal(column.Ordinal + 1);
                                row[refField] = refValue;
                            }
                        }
                        if (details["row"] != null)
                        {
                            // "row" details hold parallel "fields" and "values" arrays. The value
                            // at index i belongs to the field at index i.
                            for (var i = 0; i < details["row"]["fields"].Children().Count(); i++)
                            {
                                var key1 = details["row"]["fields"].Children().ElementAt(i).ToString();
                                if (dataTable.Columns[key1] == null)
                                    dataTable.Columns.Add(key1, typeof(string));

                                // Only empty cells are filled, so for whole-row details the first
                                // defect that supplies a field for a key keeps its value.
                                if (row[key1] == DBNull.Value)
                                {
                                    var value2 = details["row"]["values"].Children().ElementAtOrDefault(i).ToString();
                                    row[key1] = value2;
                                }
                            }
                        }
                    }
                }
            }
            return Task.FromResult(dataTable);
        }

        /// <summary>
        /// Writes the table below the metadata: one empty row, a bold header row, then one row per
        /// record, all as text. The caller's row counter advances past every row written. An empty
        /// table writes nothing and leaves the counter unchanged.
        /// </summary>
        private Task renderDataTableAsync(ISheet sheet, Dictionary<string, ICellStyle> styles, ref int rowIndex, DataTable dataTable)
        {
            if (dataTable.Rows.Count > 0)
            {
                // rowIndex arrives pointing at the last metadata row written, so the first
                // increment moves past it.
                rowIndex++; // after last metadata
                sheet.CreateRow(rowIndex);
                rowIndex++; // Empty

                var row = sheet.CreateRow(rowIndex);
                for (var i = 0; i < dataTable.Columns.Count; i++)
                {
                    var value = dataTable.Columns[i].ColumnName;
                    // The internal key column name is shown as plain "Key" in the header.
                    if (value == "__Key")
                        value = "Key";
                    row.CreateCell(i).SetCellValue(value);
                    row.GetCell(i).CellStyle = styles["Header"];
                }
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    rowIndex++;
                    row = sheet.CreateRow(rowIndex);
                    for (var i = 0; i < dataTable.Columns.Count; i++)
                    {
                        // Every value is written as text, and DBNull becomes an empty cell.
                        row.CreateCell(i).SetCellValue(dataRow[i].ToString());
                        row.GetCell(i).CellStyle = styles["Default"];
                    }
                }

                // Sizing runs after all rows are written, so widths fit the data as well as the
                // headers.
                for (var i = 0; i < dataTable.Columns.Count; i++)
                    sheet.AutoSizeColumn(i);
            }

            return Task.CompletedTask;
        }
    }
}
