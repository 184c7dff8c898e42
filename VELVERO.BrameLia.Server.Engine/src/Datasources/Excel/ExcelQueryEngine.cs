/*
 * Reads a rectangular area of one worksheet from a spreadsheet file into a temporary workspace
 * table, runs the probe's query against that table, extracts the probe value from the resulting
 * DataTable and then deletes the table. TakeProbeAsync takes the file name, sheet, area, header
 * flag and column definitions from datasource properties, and opens the file inside an optional
 * impersonation. Rows reach the workspace through BeginAddRows, AddRowAsync for each row and
 * EndAddRows, in that order. On cancellation or failure, CancelAddRows and DeleteTableAsync
 * discard the table. Timekeepers split the elapsed time into read, cache and other parts, which
 * are reported on the result or on the thrown TakeProbeException. The direct query, command and
 * connectivity methods throw NotImplementedException.
 */
using Autofac;
using VELVERO.BrameLia.Common.Extensions;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Common.Time;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Factories;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using VELVERO.BrameLia.Server.Engine.Workspaces.Metadata;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json.Linq;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Serilog;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VELVERO.BrameLia.Server.Engine.Helpers;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Excel
{
    /// <summary>
    /// Query engine for Excel datasources. Only TakeProbeAsync does real work, and
    /// CanTestConnectivity reports false, which matches TestConnectivityAsync throwing.
    /// </summary>
    public class ExcelQueryEngine : IQueryEngine
    {
        /// <summary>
        /// Scope from which DataTableExtractor and QueryHelper are resolved anew on each
        /// TakeProbeAsync call.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        /// <summary>
        /// Receives row read failures, row import failures, cancellation notices and cleanup
        /// errors.
        /// </summary>
        private readonly ILogger logger;


        /// <summary>
        /// Produces a new instance of this class.
        /// </summary>
        public ExcelQueryEngine(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        /// <summary>
        /// Always throws; callers are told through CanTestConnectivity that this engine cannot test
        /// connectivity.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Whether a datasource can be tested for connectivity
        /// </summary>
        public bool CanTestConnectivity => false;

        /// <summary>
        /// Takes a value from a probe dynamically.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="probe">The probe to take a value from.</param>
        public async Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace,
            TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Resolved before the try block, so a resolution failure is not wrapped in
            // TakeProbeException.
            DataTableExtractor dataTableExtractor = lifetimeScope.Resolve<DataTableExtractor>();

            // Defining the target table name, the thread id and the result container
            string identifier = Guid.NewGuid().ToString("n").ToUpper(); // identifier for the target table
            string threadId = Guid.NewGuid().ToString("n").ToUpper(); // id of the current thread
            // Created as the transient kind so that TransientProbeValue can be set on it through a
            // cast after extraction.
            TakeProbeResult result = new TakeProbeTransientResult(); // the result container

            // Initializing timekeepers
            Timekeeper timekeeperTotal = new Timekeeper();
            Timekeeper timekeeperTransferRead = new Timekeeper();
            Timekeeper timekeeperTransferCache = new Timekeeper();
            Timekeeper timekeeperTransferConvert = new Timekeeper();
            Timekeeper timekeeperExtract = new Timekeeper();
            timekeeperTotal.Start();

            // Both are declared outside the try so the generic catch can tell whether a table
            // exists and whether a row batch is still open. This decides whether it calls
            // CancelAddRows before DeleteTableAsync.
            WorkspaceTable table = null;
            bool addingRows = false;
            try
            {
                // The query is interpolated with the Xlsx dialect; the file name further down uses
                // the Filesystem dialect.
                QueryHelper helper = lifetimeScope.Resolve<QueryHelper>();

                // Applying the query parameters to the query
                string query = helper.ApplyQueryParameters(dynamicProbe.Query, DialectType.Xlsx, options.Parameters);

                // Declared outside the inner try so its finally can dispose and close whatever was
                // created before a failure.
                Impersonation impersonation = null;
                IWorkbook workbook = null;
                try
                {
                    // Impersonate if set as property
                    impersonation = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                    // The filename needs to be taken from the connection-string and interpolated with the query-parameters
                    string filename = (string)datasource.GetProperty("EXCEL.FILENAME");
                    // The file name from the datasource may hold query parameters, which are
                    // filled in before the existence check.
                    filename = helper.ApplyQueryParameters(filename, DialectType.Filesystem, options.Parameters);

                    // Checking the folder an raising a not-exists exception when necessary
                    String directory = Path.GetDirectoryName(filename);
                    // File.Exists also returns false when the file cannot be accessed. The
                    // resulting NotExistsException reaches the generic catch and is wrapped in
                    // TakeProbeException.
                    if (!File.Exists(filename))
                    {
                        throw new NotExistsException($"The file '{filename}' doesn't exists or is not accessible!");
                    }

                    // Extracting and parsing all the configuration from the probe
                    string sheet = datasource.GetProperty("EXCEL.WORKSHEET").ToString();
                    string area = datasource.GetProperty("EXCEL.AREA").ToString();
                    // Convert.ToBoolean accepts either a boolean or a "true"/"false" string here.
                    bool firstLineHasHeader = Convert.ToBoolean(datasource.GetProperty("EXCEL.HASHEADER"));

                    // The definitions stay in their stored order, and that order maps them to
                    // consecutive spreadsheet columns in the row loop.
                    JArray columnDefinitionJson = (JArray)datasource.GetProperty("EXCEL.COLUMNDEFINITIONS");
                    var columnDefinitions = columnDefinitionJson.ToObject<List<ColumnDefinition>>();

                    // Requiest the start timestamp
                    timekeeperTransferCache.Start();

                    // Creating the target table
                    List<WorkspaceTableColumn> workspaceTableColumns = new List<WorkspaceTableColumn>();
                    // Only enabled definitions become table columns, in definition order.
                    // getColumnType throws on an unknown DataType before any table exists.
                    foreach (ColumnDefinition colDef in columnDefinitions)
                    {
                        if (colDef.IsEnabled)
                        {
                            Type columnType = this.getColumnType(colDef);
                            workspaceTableColumns.Add(new WorkspaceTableColumn() { Name = colDef.Name, DataType = columnType });
                        }
                    }

                    // Table creation is timed as cache time, and the read timer is not yet
                    // running.
                    table = await workspace.CreateTableAsync(identifier, workspaceTableColumns);
                    timekeeperTransferCache.Pause();
                    
                    timekeeperTransferRead.Start();
                    // Loading the excel-file into a region
                    workbook = WorkbookFactory.Create(filename);
                    ISheet workSheet = null;
                    // A numeric sheet value is a zero-based index, so "2" selects the third sheet.
                    if(Common.ObjectExtensions.IsNumber(sheet))
                    {
                        int sheetNumber = Convert.ToInt32(sheet);
                        // With 3 sheets the highest valid index is 2, so a value of "3" throws
                        // here.
                        if(sheetNumber > workbook.NumberOfSheets-1)
                        {
                            throw new ArgumentOutOfRangeException($"The worksheet number {sheetNumber} is too high. There are only {workbook.NumberOfSheets} worksheets within the Excel-file!");
                        }
                        workSheet = workbook.GetSheetAt(sheetNumber);

                    }
                    else
                    {
                        // GetSheet returns null when no sheet has that name, which is turned into
                        // NotExistsException.
                        workSheet = workbook.GetSheet(sheet);
                        if (workSheet == null)
                        {
                            throw new NotExistsException($"The worksheet '{sheet}' doesn't exist within the Excel-file!");
                        }
                    }

                    // The area is an A1-style reference with zero-based indices, so "B2:F100"
                    // gives first column 1, first row 1 and last row 99.
                    AreaReference dataRegion = new AreaReference(area);
                    short startColumn = dataRegion.FirstCell.Col;
                    int rowIndex = dataRegion.FirstCell.Row;
                    // The header line is skipped rather than used to name columns; names come only
                    // from the column definitions. Continuing the example, reading starts at row
                    // index 2.
                    if (firstLineHasHeader)
                    {
                        rowIndex++;
                    }

                    timekeeperTransferCache.Resume();
                    await workspace.BeginAddRows(table);
                    // This stays true until EndAddRows succeeds, so the generic catch knows a
                    // batch must be cancelled.
                    addingRows = true;
                    timekeeperTransferCache.Pause();

                    int linesRead = 0;

                    // The upper bound is the smaller of the area's last row and the sheet's last
                    // used row index. A sheet with no physical rows yields -1, so the loop does
                    // not run. For example, with area "A1:C1000", a header, and LastRowNum 49, the
                    // loop reads indices 1 to 49.
                    for (int loopI = rowIndex; loopI <= Math.Min(dataRegion.LastCell.Row, workSheet.PhysicalNumberOfRows == 0 ? -1 : workSheet.LastRowNum); loopI++)
                    {
                        // Cancellation is checked before each row. The batch and table are cleaned
                        // up here because the OperationCanceledException catch below only logs and
                        // rethrows.
                        if(cancellationToken.IsCancellationRequested)
                        {
                            await workspace.CancelAddRows(table);
                            await workspace.DeleteTableAsync(table);
                            throw new OperationCanceledException();
                        }

                        // GetRow returns null for a row with no cells, and then every enabled
                        // column of that line becomes null.
                        IRow row = workSheet.GetRow(loopI);
                        List<object> lineValues = new List<object>();

                        // Iterating through the columns and determining the type
                        try
                        {
                            // loopJ also counts disabled definitions, so a disabled definition
                            // still takes up a spreadsheet column. For example, with start column
                            // B and definitions enabled, disabled, enabled, the loop reads columns
                            // B and D and adds two values.
                            for (int loopJ = 0; loopJ < columnDefinitions.Count; loopJ++)
                            {
                                ColumnDefinition colDef = columnDefinitions[loopJ];

                                if (colDef.IsEnabled)
                                {
                                    int colIndex = loopJ + startColumn;
                                    // A missing cell adds null, which keeps lineValues aligned
                                    // with the table columns.
                                    ICell cell = row?.GetCell(colIndex);
                                    if (cell == null)
                                    {
                                        lineValues.Add(null);
                                        continue;
                                    }

                                    CellType currentCellType = cell.CellType;
                                    // Formula cells are not evaluated; their cached result type
                                    // picks the branch, and the value read is the cached result.
                                    if (currentCellType == CellType.Formula)
                                    {
                                        currentCellType = cell.CachedFormulaResultType;
                                    }
                                    // The cases cover every NPOI CellType value, so each enabled
                                    // column adds exactly one value to the line.
                                    switch (currentCellType)
                                    {
                                        case CellType.Boolean:
                                            lineValues.Add(cell.BooleanCellValue);
                                            break;
                                        case CellType.Error:
                                            // Only string columns keep a textual error marker,
                                            // with the formula text when the cell holds a formula;
                                            // every other column type gets null.
                                            if (colDef.DataType.ToLower() == "string")
                                            {
                                                if (cell.CellType == CellType.Formula)
                                                {
                                                    lineValues.Add($"#ERROR in formula: {cell.CellFormula}");
                                                }
                                                else
                                                {
                                                    lineValues.Add($"#ERROR");
                                                }
                                            }
                                            else
                                            {
                                                lineValues.Add(null);
                                            }
                                            break;
                                        case CellType.Numeric:
                                            // Date-formatted cells are read as dates directly.
                                            // Other numeric values in a datetime column are
                                            // treated as spreadsheet serial numbers and converted
                                            // with GetJavaDate.
                                            if (colDef.DataType.ToLower() == "datetime")
                                            {
                                                DateTime dateValue;

                                                if (DateUtil.IsCellDateFormatted(cell))
                                                {
                                                    dateValue = cell.DateCellValue.Value;
                                                }
                                                else
                                                {
                                                    dateValue = DateUtil.GetJavaDate(cell.NumericCellValue);
                                                }
                                                lineValues.Add(dateValue);
                                            }
                                            else
                                            {
                                                // Non-datetime numeric cells are added as double,
                                                // whatever DataType the column definition names.
                                                lineValues.Add(cell.NumericCellValue);
                                            }
                                            break;
                                        // A string cell adds its text as is, whatever DataType the
                                        // column definition names.
                                        case CellType.String:
                                            lineValues.Add(cell.StringCellValue);
                                            break;
                                        // Blank and unknown cells, and a formula whose cached type
                                        // is still Formula, add null.
                                        case CellType.Unknown:
                                        case CellType.Blank:
                                        case CellType.Formula:
                                            lineValues.Add(null);
                                            break;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Logged here and rethrown, so the generic catch below cancels the
                            // batch, deletes the table and wraps the exception.
                            logger.Error(e, "An exception occured while reading a line from the excel-file.");
                            throw;
                        }

                        // Add the entire line to the target store
                        try
                        {
                            // Only the time spent in AddRowAsync is added to the cache timer.
                            timekeeperTransferCache.Resume();
                            await workspace.AddRowAsync(table, lineValues);
                            timekeeperTransferCache.Pause();
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "An exception occured while importing line-values to the temporary store.");
                            throw;
                        }

                        linesRead++;
                    }

                    // A final check catches a cancellation that arrives during the last row,
                    // before the batch is committed.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        await workspace.CancelAddRows(table);
                        await workspace.DeleteTableAsync(table);
                        throw new OperationCanceledException();
                    }

                    timekeeperTransferCache.Resume();
                    // After EndAddRows, addingRows is false, so a later failure in the query phase
                    // only deletes the table.
                    await workspace.EndAddRows(table);
                    addingRows = false;
                    timekeeperTransferCache.Pause();
                    // The read timer spans from opening the workbook to here, including the
                    // AddRowAsync intervals that the cache timer also counts.
                    timekeeperTransferRead.Pause();

                }
                finally
                {
                    // Dispose impersonation if any impersonation was necessary
                    if (impersonation != null)
                    {
                        // This runs on success, failure or cancellation, so impersonation ends and
                        // the workbook is closed before the workspace query phase. That phase
                        // therefore runs without impersonation.
                        impersonation.Dispose();
                        impersonation = null;
                    }
                    workbook?.Close();
                }


                timekeeperExtract.Start();
                // Applying the query to the table within the workspace
                if (string.IsNullOrWhiteSpace(query))
                {
                    query = "SELECT * FROM [Sheet]";
                }

                // Single-row extractions always query at most one row, overriding the caller's
                // maxRows; other extractions use the caller's value.
                if (dynamicProbe.Extraction == ProbeExtraction.FirstCell || dynamicProbe.Extraction == ProbeExtraction.FirstRow || dynamicProbe.Extraction == ProbeExtraction.SpecificCell || dynamicProbe.Extraction == ProbeExtraction.SpecificCells)
                {
                    maxRows = 1;
                }

                var dataTable = await workspace.QueryTableAsync(table, query, maxRows);

                // Extracting the results
                object probeValue = null;

                // The switch has no default, so any other Extraction value leaves probeValue null.
                switch (dynamicProbe.Extraction)
                {
                    case ProbeExtraction.FirstCell:
                        probeValue = dataTableExtractor.ExtractFirstCell(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.SpecificCell:
                        probeValue = dataTableExtractor.ExtractSpecificCell(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.SpecificCells:
                        probeValue = dataTableExtractor.ExtractSpecificCells(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.FirstRow:
                        probeValue = dataTableExtractor.ExtractFirstRow(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.SpecificColumns:
                        probeValue = dataTableExtractor.ExtractSpecificColumns(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.AllRows:
                        probeValue = dataTableExtractor.ExtractAllRows(dataTable, dynamicProbe);
                        break;
                    case ProbeExtraction.Function:
                        probeValue = dataTableExtractor.ExtractFunction(dataTable, dynamicProbe);
                        break;
                    
                }

                ((TakeProbeTransientResult)result).TransientProbeValue = probeValue;

                // On success the temporary table is deleted before the timers stop, so deletion
                // counts toward the total and other durations.
                await workspace.DeleteTableAsync(table);

                timekeeperExtract.Stop();
                timekeeperTotal.Stop();

            }
            catch (OperationCanceledException)
            {
                logger.Information("The process of taking the probe {ProbeId} was cancelled.", dynamicProbe.ProbeId);
                throw;
            }
            catch (Exception e)
            {
                // table is non-null only once CreateTableAsync has returned, so a failure before
                // that has nothing to clean up.
                if (table != null)
                {
                    // Cleanup errors are logged and swallowed, so the original exception is the
                    // one wrapped and thrown.
                    try
                    {
                        if (addingRows)
                            await workspace.CancelAddRows(table);
                        await workspace.DeleteTableAsync(table);
                    }
                    catch (Exception cleanupEx)
                    {
                        logger.Error(cleanupEx, "An exception occured while removing the temporary table.");
                    }
                }
                // The durations are computed the same way as on the result, so the caller still
                // gets timing data when the probe fails.
                throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", e)
                {
                    Query = dynamicProbe.Query,
                    TotalDuration = timekeeperTotal.ElapsedMilliseconds,
                    ReadDuration = timekeeperTransferRead.ElapsedMilliseconds,
                    CacheDuration = timekeeperTransferCache.ElapsedMilliseconds,
                    ConvertDuration = timekeeperTransferConvert.ElapsedMilliseconds,
                    OtherDuration = timekeeperTotal.ElapsedMilliseconds - timekeeperTransferCache.ElapsedMilliseconds - timekeeperTransferRead.ElapsedMilliseconds - timekeeperTransferConvert.ElapsedMilliseconds
                };
            }
            finally
            {
                // This finally also runs when an exception propagates; in that case the filled
                // result is discarded.
                result.TotalDuration = timekeeperTotal.ElapsedMilliseconds;
                result.ReadDuration = timekeeperTransferRead.ElapsedMilliseconds;
                result.CacheDuration = timekeeperTransferCache.ElapsedMilliseconds;
                result.ConvertDuration = timekeeperTransferConvert.ElapsedMilliseconds;
                // Other time is what remains of the total. For example, a total of 1000 ms with
                // 300 cache, 500 read and 0 convert gives 200.
                result.OtherDuration = result.TotalDuration - result.CacheDuration - result.ReadDuration - result.ConvertDuration;
                result.Query = dynamicProbe.Query;
            }

            return result;
        }


        /// <summary>
        /// Always throws; Excel datasources support only probe taking.
        /// </summary>
        public Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotImplementedException("This feature has not been implemented yet for Excel datasources!");
        }

        public Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotImplementedException("This feature has not been implemented yet for Excel datasources!");
        }

        public Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotImplementedException("This feature has not been implemented yet for Excel datasources!");
        }

        /// <summary>
        /// Always throws; commands are not available on Excel datasources.
        /// </summary>
        public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600,
            CancellationToken cancellationToken = new CancellationToken())
        {
            throw new NotImplementedException("This feature is not available on a Excel datasource!");
        }

        private Object getTypedValueFromCsvReader(CsvReader csv, int colIndex, ColumnDefinition colDef)
        {
            Object result = null;

            switch (colDef.DataType.ToLower())
            {
                case "string":
                    result = csv.GetField<string>(colIndex);
                    break;
                case "byte":
                    result = csv.GetField<byte>(colIndex);
                    break;
                case "sbyte":
                    result = csv.GetField<sbyte>(colIndex);
                    break;
                case "int16":
                    result = csv.GetField<short>(colIndex);
                    break;
                case "int32":
                    result = csv.GetField<int>(colIndex);
                    break;
                case "int64":
                    result = csv.GetField<Int64>(colIndex);
                    break;
                case "uint16":
                    result = csv.GetField<UInt16>(colIndex);
                    break;
                case "uint32":
                    result = csv.GetField<UInt32>(colIndex);
                    break;
                case "uint64":
                    result = csv.GetField<UInt64>(colIndex);
                    break;
                case "decimal":
                    result = csv.GetField<decimal>(colIndex);
                    break;
                case "float":
                    result = csv.GetField<float>(colIndex);
                    break;
                case "single":
                    result = csv.GetField<float>(colIndex);
                    break;
                case "double":
                    result = csv.GetField<Double>(colIndex);
                    break;
                case "char":
                    result = csv.GetField<char>(colIndex);
                    break;
                case "boolean":
                    result = csv.GetField<Boolean>(colIndex);
                    break;
                case "datetime":
                    if (!string.IsNullOrWhiteSpace(colDef.Format))
                    {
                        var dateString = csv.GetField<string>(colIndex);
                        DateTime parsedDate;
                        var isValidDateValue = DateTime.TryParseExact(dateString, colDef.Format, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out parsedDate);
                        if (isValidDateValue)
                        {
                            result = parsedDate;
                        }
                        else
                        {
                            throw new FormatException($"Couldn't extract a date/time from the value '{dateString}' using the format '{colDef.Format}'!");
                        }
                    }
                    else
                    {
                        result = csv.GetField<DateTime>(colIndex);
                    }

                    break;
            }

            return result;
        }


        /// <summary>
        /// Maps the lower-cased DataType name to the CLR type of the workspace column. "float" and
        /// "single" both give float. Any other name throws a plain Exception, which TakeProbeAsync
        /// wraps in TakeProbeException.
        /// </summary>
        private Type getColumnType(ColumnDefinition colDef)
        {
            switch (colDef.DataType.ToLower())
            {
                case "string":
                    return typeof(string);
                case "byte":
                    return typeof(byte);
                case "sbyte":
                    return typeof(sbyte);
                case "int16":
                    return typeof(short);
                case "int32":
                    return typeof(int);
                case "int64":
                    return typeof(Int64);
                case "uint16":
                    return typeof(UInt16);
                case "uint32":
                    return typeof(UInt32);
                case "uint64":
                    return typeof(UInt64);
                case "decimal":
                    return typeof(decimal);
                case "float":
                    return typeof(float);
                case "single":
                    return typeof(float);
                case "double":
                    return typeof(Double);
                case "char":
                    return typeof(char);
                case "boolean":
                    return typeof(Boolean);
                case "datetime":
                    return typeof(DateTime);
                default:
                    throw new Exception($"The DataType '{colDef.DataType}' of the column-definition is unknonwn!");
            }
        }


    }
}
