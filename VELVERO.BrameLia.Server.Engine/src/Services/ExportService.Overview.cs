/*
 * Builds the "Overview" sheet of an exported workbook for one test result. Two local functions
 * share the sheet, the style map from buildStyles and a running row index: writeTitle adds a
 * heading row and writeRow adds a label and value pair. The fixed result rows come first. Then
 * come sections for parameter values, probe values and defect counts, and each is written only
 * when its collection is non-null and non-empty. No work is awaited, so the returned task is
 * already complete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain;
using NPOI.XSSF.UserModel;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// Writes the first sheet: the test, the result, its parameters and probe values, and the defects per code.
        /// </summary>
        private Task buildOverviewAsync(XSSFWorkbook workbook, TestResult testResult)
        {
            logger.Verbose("Building the overview-sheet for testresult {TestResultId}.", testResult.TestResultId);

            var sheet = workbook.CreateSheet("Overview");
            var styles = buildStyles(workbook);
            var rowIndex = 0;

            // A DateTime becomes a date cell, and its style is always "DateTime", whatever style
            // is passed. A value that IsNumber accepts becomes a double cell; for example, the int
            // 42 is stored as 42.0 with the given style. Anything else becomes text, and null
            // becomes an empty string.
            void writeRow(string label, object value, string style = "Default")
            {
                var row = sheet.CreateRow(rowIndex++);
                row.CreateCell(0).SetCellValue(label);
                row.GetCell(0).CellStyle = styles["Header"];
                var cell = row.CreateCell(1);
                if (value is DateTime dateTime)
                    cell.SetCellValue(dateTime);
                else if (value != null && Common.ObjectExtensions.IsNumber(value))
                    cell.SetCellValue(Convert.ToDouble(value));
                else
                    cell.SetCellValue(value?.ToString() ?? "");
                cell.CellStyle = styles[value is DateTime ? "DateTime" : style];
            }

            void writeTitle(string title, string style)
            {
                // The blank spacer row is skipped while rowIndex is 0, so the sheet opens with the
                // title and not with an empty row.
                if (rowIndex > 0)
                    sheet.CreateRow(rowIndex++);
                var row = sheet.CreateRow(rowIndex++);
                row.CreateCell(0).SetCellValue(title);
                row.GetCell(0).CellStyle = styles[style];
            }

            writeTitle($"Testresult {testResult.TestResultId}", "Title");
            writeRow("Test:", $"{testResult.Test.Name} ({testResult.TestId})");
            writeRow("Method:", testResult.Test.Method?.UniqueName);
            writeRow("Run:", testResult.RunId);
            // When the Status navigation is not loaded, the name of the enum member for StatusId
            // is shown instead.
            writeRow("Status:", testResult.Status?.Name ?? ((TestResultStatusEnum)testResult.StatusId).ToString());
            writeRow("Message:", testResult.Message, "TextWrapped");
            writeRow("Executed at:", testResult.CreatedAt);
            writeRow("Comment:", testResult.Comment, "TextWrapped");

            if (testResult.ParameterValues != null && testResult.ParameterValues.Count > 0)
            {
                writeTitle("Parameters", "Subtitle");
                foreach (var parameterValue in testResult.ParameterValues.OrderBy(pv => pv.Name))
                {
                    // Shows the first non-null of the string, integer and numeric values, falling
                    // back to the boolean value. The casts to object let ?? chain across these
                    // different types.
                    writeRow(parameterValue.Name + ":", (object)parameterValue.ValueString ?? (object)parameterValue.ValueInteger ?? (object)parameterValue.ValueNumeric ?? parameterValue.ValueBoolean);
                }
            }

            if (testResult.ProbeValues != null && testResult.ProbeValues.Count > 0)
            {
                writeTitle("Probe values", "Subtitle");
                foreach (var probeValue in testResult.ProbeValues.OrderBy(pv => pv.ProbeId))
                {
                    // The label falls back to ProbeId when Probe is not loaded. The value is the
                    // exception text if there is one, otherwise the formatted value. If both are
                    // null it is "(table)" when only JSON exists, and an empty string otherwise.
                    writeRow($"{probeValue.Probe?.Name ?? probeValue.ProbeId.ToString()}:", probeValue.Exception ?? probeValue.ValueFormatted ?? (probeValue.ValueJson != null ? "(table)" : ""), "TextWrapped");
                }
            }

            if (testResult.DefectStats != null && testResult.DefectStats.Count > 0)
            {
                writeTitle("Defects", "Subtitle");
                foreach (var stats in testResult.DefectStats)
                {
                    // Uses the rule name when it is loaded, and otherwise translateDefectName with
                    // the code, or 0 when Code is null. The label still shows the raw Code, which
                    // interpolates as empty when it is null.
                    var name = stats.TestRuleResult?.TestRule?.Name ?? translateDefectName(testResult, stats.Code ?? 0);
                    writeRow($"{name} ({stats.Code}):", stats.Total);
                }
            }

            // Sizing runs after every row is written, because AutoSizeColumn measures only the
            // cells that exist at that moment.
            sheet.AutoSizeColumn(0);
            sheet.AutoSizeColumn(1);

            return Task.CompletedTask;
        }
    }
}
