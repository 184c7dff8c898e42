/*
 * Runs queries and probes against a delimited text file by loading it into a temporary workspace
 * table and querying that table. The file name, encoding, delimiter, quote character, skipped
 * lines, header flag and column definitions all come from TEXTFILE.* properties on the datasource.
 * TakeProbeAsync loads into the caller's workspace using options.Parameters, records per-phase
 * timings and hands the query result to DataTableExtractor. QueryValueAsync, QueryListAsync and
 * QueryTableAsync go through querySourceAsync instead, which uses its own transient workspace and
 * global instance parameters. Both paths follow the same order: CreateTableAsync, BeginAddRows,
 * AddRowAsync per record, EndAddRows (or CancelAddRows on cancellation), QueryTableAsync, then
 * DeleteTableAsync.
 */
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Common.Time;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using VELVERO.BrameLia.Server.Engine.Workspaces.Metadata;
using Autofac;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using System.Collections.Immutable;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Textfile
{
    public class TextfileQueryEngine : IQueryEngine
    {

        /// <summary>
        /// Root scope from which helpers and workspaces are resolved on each call.
        /// </summary>
        readonly ILifetimeScope lifetimeScope;
        readonly ILogger logger;

        public TextfileQueryEngine(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        #region IQueryEngine-Implementation

        /// <summary>
        /// Not supported for text files. CanTestConnectivity returns false to match.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            throw new NotImplementedException();
        }

        public bool CanTestConnectivity
        {
            get { return false; }
        }

        /// <summary>
        /// Loads the whole file into a new table in the given workspace, runs the probe query with
        /// the file-system impersonation already released, and stores the extracted value as the
        /// transient probe value. Failures are wrapped in TakeProbeException with the timings
        /// gathered so far. Cancellation is rethrown as OperationCanceledException after the table
        /// has been removed.
        /// </summary>
        public async Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {

            DataTableExtractor extractor = lifetimeScope.Resolve<DataTableExtractor>();

            // The "n" format gives 32 hex digits without hyphens, so each call gets its own table
            // name in the workspace.
            string intermediateTableName = Guid.NewGuid().ToString("n").ToUpper();
            string datasetId = Guid.NewGuid().ToString("n").ToUpper();

            TakeProbeResult result = new TakeProbeTransientResult();
            // OtherDuration is computed later as total minus cache, read and convert. For example,
            // total 1000 ms, cache 300, read 400 and convert 100 leave 200 ms, which covers
            // filtering and extraction.
            Timekeeper timekeeperTotal = new Timekeeper(); //total duration
            Timekeeper timekeeperRead = new Timekeeper(); //time for reading rows
            Timekeeper timekeeperCache = new Timekeeper(); // time for working with the staging db
            Timekeeper timekeeperConvert = new Timekeeper(); //time for converting values (from flat-file)
            Timekeeper timekeeperFilter = new Timekeeper(); // time for filtering
            timekeeperTotal.Start();

            WorkspaceTable intermediateWorkspaceTable = null;
            // True between BeginAddRows and EndAddRows, so the general catch knows it must call
            // CancelAddRows before deleting the table.
            bool addingRows = false;
            try
            {
                QueryHelper queryHelper = lifetimeScope.Resolve<QueryHelper>();
                // Parameters are substituted with the Csv dialect.
                string query = queryHelper.ApplyQueryParameters(dynamicProbe.Query, DialectType.Csv, options.Parameters);

                Impersonation impersonationContext = null;
                try
                {
                    // Impersonation covers only the file access below; the finally block disposes
                    // it before the query step runs.
                    impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                    string filename = (string)datasource.GetProperty("TEXTFILE.FILENAME");
                    // The file name may itself contain parameters, and these are applied with the
                    // Filesystem dialect.
                    filename = queryHelper.ApplyQueryParameters(filename, DialectType.Filesystem, options.Parameters);
                    string path = Path.GetDirectoryName(filename);
                    if (!File.Exists(filename))
                        throw new NotExistsException("The file '" + filename + "' doesn't exists or is not accessible!");

                    string encoding = (string)datasource.GetProperty("TEXTFILE.ENCODING");
                    string stringQualifier = (string)datasource.GetProperty("TEXTFILE.STRINGQUALIFIER");
                    // Convert turns a null property value into 0 skipped lines and false for the
                    // header flag.
                    int skipLines = Convert.ToInt32(datasource.GetProperty("TEXTFILE.SKIPLINES"));
                    bool hasHeader = Convert.ToBoolean(datasource.GetProperty("TEXTFILE.HASHEADER"));

                    JArray jCols = (JArray)datasource.GetProperty("TEXTFILE.COLUMNDEFINITIONS");
                    // The list order matters: the position of a definition is the field index read
                    // from each record, whether or not the column is enabled.
                    List<ColumnDefinition> columnDefinitions = jCols.ToObject<List<ColumnDefinition>>();

                    string fieldDelimiter = (string)datasource.GetProperty("TEXTFILE.FIELDDELIMITER");
                    // A delimiter such as \t is stored escaped; Regex.Unescape turns it into the
                    // actual tab character.
                    if (fieldDelimiter.StartsWith("\\"))
                        fieldDelimiter = Regex.Unescape(fieldDelimiter);

                    timekeeperCache.Start();
                    List<WorkspaceTableColumn> intermediateTableColumns = new List<WorkspaceTableColumn>();
                    // Only enabled definitions become table columns. The row loop applies the same
                    // filter, so each value list lines up with these columns.
                    foreach (ColumnDefinition colDef in columnDefinitions)
                    {
                        if (colDef.IsEnabled)
                        {
                            Type dataType = getColumnType(colDef);
                            intermediateTableColumns.Add(new WorkspaceTableColumn()
                            {
                                Name = colDef.Name,
                                DataType = dataType
                            });
                        }
                    }
                    intermediateWorkspaceTable = await workspace.CreateTableAsync(intermediateTableName, intermediateTableColumns);
                    timekeeperCache.Pause();


                    timekeeperRead.Start();
                    // Setting MissingFieldFound and BadDataFound to null stops CsvHelper from
                    // raising errors for short records and stray quotes. The text is decoded by
                    // the StreamReader below with the encoding from getEncoding.
                    Configuration csvConfig = new Configuration()
                    {
                        Delimiter = fieldDelimiter,
                        Encoding = Encoding.UTF8,
                        HasHeaderRecord = hasHeader,
                        MissingFieldFound = null,
                        BadDataFound = null
                    };
                    // Only the first character of the qualifier is used. An empty qualifier keeps
                    // CsvHelper's default double quote.
                    if (stringQualifier.Length > 0)
                        csvConfig.Quote = stringQualifier[0];

                    using (TextReader csvTextReader = new StreamReader(filename, getEncoding(encoding)))
                    {
                        CsvReader csv = new CsvReader(csvTextReader, csvConfig);

                        //read all skipLines
                        for (int i = 0; i < skipLines; i++)
                            csv.Read();

                        //read the header record
                        if (hasHeader)
                            csv.Read();

                        timekeeperRead.Pause();
                        timekeeperCache.Resume();
                        await workspace.BeginAddRows(intermediateWorkspaceTable);
                        addingRows = true;
                        timekeeperCache.Pause();

                        int countRows = 0;
                        bool dataAvailable = false;
                        // Reads one record per pass. The loop stops at end of file or as soon as
                        // cancellation is requested, and the record read at that point is
                        // discarded.
                        do
                        {
                            timekeeperRead.Resume();
                            dataAvailable = csv.Read();
                            timekeeperRead.Pause();

                            if (dataAvailable == true && cancellationToken.IsCancellationRequested == false)
                            {
                                List<object> values = new List<object>();
                                try
                                {
                                    // Example: with definitions A (enabled), B (disabled) and C
                                    // (enabled), fields 0 and 2 are read and the row gets two
                                    // values.
                                    for (int i = 0; i < columnDefinitions.Count; i++)
                                    {
                                        ColumnDefinition colDef = columnDefinitions[i];
                                        if (colDef.IsEnabled)
                                        {
                                            timekeeperConvert.Resume();
                                            object cellValue = getTypedValueFromCsvReader(csv, i, colDef);
                                            timekeeperConvert.Pause();
                                            values.Add(cellValue);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Logged here to tell read and conversion errors apart from
                                    // store errors, then rethrown to the outer catch, which cleans
                                    // up and wraps the error.
                                    logger.Error(e, "An exception occured while reading a line from the textfile.");
                                    throw;
                                }

                                try
                                {
                                    timekeeperCache.Resume();
                                    await workspace.AddRowAsync(intermediateWorkspaceTable, values);
                                    timekeeperCache.Pause();
                                }
                                catch (Exception e)
                                {
                                    logger.Error(e, "An exception occured while importing line-values to the temporary store.");
                                    throw;
                                }
                                countRows++;
                            }
                        }
                        while (dataAvailable == true && !cancellationToken.IsCancellationRequested);

                        // The table is removed here before throwing. The
                        // OperationCanceledException catch below only logs, so the general cleanup
                        // does not run a second time.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            await workspace.CancelAddRows(intermediateWorkspaceTable);
                            await workspace.DeleteTableAsync(intermediateWorkspaceTable);
                            throw new OperationCanceledException();
                        }

                        timekeeperCache.Resume();
                        await workspace.EndAddRows(intermediateWorkspaceTable);
                        addingRows = false;
                        timekeeperCache.Pause();
                    }
                }
                finally
                {
                    // Runs on success and failure alike, so impersonation never stays active past
                    // the file read.
                    if (impersonationContext != null)
                    {
                        impersonationContext.Dispose();
                        impersonationContext = null;
                    }
                }

                //apply the filter
                timekeeperFilter.Start();

                // An empty or whitespace query falls back to selecting every row of the loaded
                // file.
                if (string.IsNullOrWhiteSpace(query))
                    query = "SELECT * FROM [FILE]";

                //restricted output-size for some extractors
                if (dynamicProbe.Extraction == ProbeExtraction.FirstCell
                    || dynamicProbe.Extraction == ProbeExtraction.FirstRow
                    || dynamicProbe.Extraction == ProbeExtraction.SpecificCell
                    || dynamicProbe.Extraction == ProbeExtraction.SpecificCells)
                {
                    maxRows = 1;
                }

                DataTable dt = await workspace.QueryTableAsync(intermediateWorkspaceTable, query, maxRows);

                //perform the actual extraction
                object value = null;
                // Extraction kinds not listed here leave the value null.
                switch (dynamicProbe.Extraction)
                {
                    case ProbeExtraction.FirstCell:
                        value = extractor.ExtractFirstCell(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.SpecificCell:
                        value = extractor.ExtractSpecificCell(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.SpecificCells:
                        value = extractor.ExtractSpecificCells(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.FirstRow:
                        value = extractor.ExtractFirstRow(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.SpecificColumns:
                        value = extractor.ExtractSpecificColumns(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.AllRows:
                        value = extractor.ExtractAllRows(dt, dynamicProbe);
                        break;

                    case ProbeExtraction.Function:
                        value = extractor.ExtractFunction(dt, dynamicProbe);
                        break;
                }

                // The cast is valid because result was created as a TakeProbeTransientResult.
                var transientResult = (TakeProbeTransientResult)result;
                transientResult.TransientProbeValue = value;

                //cleanup storage
                await workspace.DeleteTableAsync(intermediateWorkspaceTable);

                timekeeperFilter.Stop();
                timekeeperTotal.Stop();
            }
            catch (OperationCanceledException)
            {
                logger.Information("The process of taking the probe {ProbeId} was cancelled.", dynamicProbe.ProbeId);
                throw;
            }
            catch (Exception ex)
            {
                // Cleanup is best effort: a cleanup error is logged and swallowed, so the original
                // exception is the one that gets wrapped.
                if (intermediateWorkspaceTable != null)
                {
                    try
                    {
                        if (addingRows)
                            await workspace.CancelAddRows(intermediateWorkspaceTable);
                        await workspace.DeleteTableAsync(intermediateWorkspaceTable);
                    }
                    catch (Exception cleanupEx)
                    {
                        logger.Error(cleanupEx, "An exception occured while removing the intermediate table.");
                    }
                }
                // The wrapped exception carries the query and the timings up to the failure, with
                // OtherDuration computed the same way as in the finally block.
                throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", ex)
                {
                    Query = dynamicProbe.Query,
                    TotalDuration = timekeeperTotal.ElapsedMilliseconds,
                    ReadDuration = timekeeperRead.ElapsedMilliseconds,
                    CacheDuration = timekeeperCache.ElapsedMilliseconds,
                    ConvertDuration = timekeeperConvert.ElapsedMilliseconds,
                    OtherDuration = timekeeperTotal.ElapsedMilliseconds - timekeeperCache.ElapsedMilliseconds - timekeeperRead.ElapsedMilliseconds - timekeeperConvert.ElapsedMilliseconds
                };
            }
            finally
            {
                // These values are written on every exit, but the result is returned only when no
                // exception is propagating.
                result.TotalDuration = timekeeperTotal.ElapsedMilliseconds;
                result.ReadDuration = timekeeperRead.ElapsedMilliseconds;
                result.CacheDuration = timekeeperCache.ElapsedMilliseconds;
                result.ConvertDuration = timekeeperConvert.ElapsedMilliseconds;
                result.OtherDuration = result.TotalDuration - result.CacheDuration - result.ReadDuration - result.ConvertDuration;
                result.Query = dynamicProbe.Query;
            }
            return result;
        }

        /// <summary>
        /// Loads at most one row and returns its first column. The cast unboxes, so TResult must
        /// match the column type exactly; for example, an int32 column read as long throws
        /// InvalidCastException. An empty result has no Rows[0], and the indexer throws.
        /// </summary>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default)
        {

            QueryResult<DataTable> qr = await querySourceAsync(datasource, query, 1, cancellationToken);

            TResult value = (TResult)qr.Result.Rows[0][0];
            return new QueryResult<TResult>()
            {
                Result = value,
                QueryDuration = qr.QueryDuration
            };
        }

        /// <summary>
        /// Returns the first column of every row. Each value is unboxed to TResult, with the same
        /// exact-type rule as QueryValueAsync.
        /// </summary>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default)
        {

            QueryResult<DataTable> qr = await querySourceAsync(datasource, query, null, cancellationToken);
            DataTable dt = qr.Result;

            List<TResult> resultList = new List<TResult>();
            foreach (DataRow row in dt.Rows)
            {
                TResult value = (TResult)row[0];
                resultList.Add(value);
            }

            return new QueryResult<IList<TResult>>()
            {
                Result = resultList,
                QueryDuration = qr.QueryDuration
            };
        }

        /// <summary>
        /// Returns the full query result with no row limit.
        /// </summary>
        public async Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default)
        {

            return await querySourceAsync(
                datasource: datasource,
                query: query,
                maxRows: null,
                cancellationToken: cancellationToken
            );
        }

        /// <summary>
        /// Commands cannot be run against a text file; this always throws.
        /// </summary>
        public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("This feature is not available on a TextFile datasource!");
        }

        #endregion

        #region Internal-Helpers

        /// <summary>
        /// Shared loader for the Query* methods. It opens a child lifetime scope, disposed at the
        /// end, and uses a transient workspace from it. Global instance parameters are used for
        /// impersonation and for the file name, while the query text is passed to the workspace as
        /// given. The finally block deletes the table on every exit once it has been created.
        /// </summary>
        async Task<QueryResult<DataTable>> querySourceAsync(Datasource datasource, string query, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {

            using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
            {
                var extractor = innerLifetimeScope.Resolve<DataTableExtractor>();
                var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();
                var workspaceFactory = innerLifetimeScope.Resolve<WorkspaceFactory>();
                IWorkspace workspace = workspaceFactory.GetWorkspace(WorkspaceMode.Transient);
                string intermediateTableName = Guid.NewGuid().ToString("n").ToUpper();
                string datasetId = Guid.NewGuid().ToString("n").ToUpper();

                WorkspaceTable intermediateWorkspaceTable = null;

                Timekeeper timekeeperTotal = new Timekeeper(); //total duration
                timekeeperTotal.Start();

                try
                {
                    Impersonation impersonationContext = null;
                    try
                    {

                        //Get all Instance-Parameters from the repository
                        //and set them as parameters
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        // Dictionary.Add throws ArgumentException if two global instance
                        // parameters share a name.
                        IList<InstanceParameter>  instanceParams = await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global);
                        foreach(var instanceParam in instanceParams)
                        {
                            var instanceParamVal = instanceService.GetInstanceParameterValue(instanceParam);
                            parameters.Add(instanceParam.Name, instanceParamVal);
                        }

                        //set impersonation
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        //get and prepare the properties
                        string filename = (string)datasource.GetProperty("TEXTFILE.FILENAME");
                        // Same property handling as in TakeProbeAsync, but with global instance
                        // parameters instead of options.Parameters.
                        filename = queryHelper.ApplyQueryParameters(filename, DialectType.Filesystem, parameters);
                        string path = Path.GetDirectoryName(filename);
                        if (!File.Exists(filename))
                            throw new NotExistsException("The file '" + filename + "' doesn't exists or is not accessible!");

                        string encoding = (string)datasource.GetProperty("TEXTFILE.ENCODING");
                        string stringQualifier = (string)datasource.GetProperty("TEXTFILE.STRINGQUALIFIER");
                        int skipLines = Convert.ToInt32(datasource.GetProperty("TEXTFILE.SKIPLINES"));
                        bool hasHeader = Convert.ToBoolean(datasource.GetProperty("TEXTFILE.HASHEADER"));

                        JArray jCols = (JArray)datasource.GetProperty("TEXTFILE.COLUMNDEFINITIONS");
                        List<ColumnDefinition> columnDefinitions = jCols.ToObject<List<ColumnDefinition>>();

                        string fieldDelimiter = (string)datasource.GetProperty("TEXTFILE.FIELDDELIMITER");
                        if (fieldDelimiter.StartsWith("\\"))
                            fieldDelimiter = Regex.Unescape(fieldDelimiter);


                        List<WorkspaceTableColumn> intermediateTableColumns = new List<WorkspaceTableColumn>();
                        // Only enabled columns become table columns, matching the value filter in
                        // the row loop below.
                        foreach(ColumnDefinition colDef in columnDefinitions)
                        {
                            if(colDef.IsEnabled)
                            {
                                Type dataType = getColumnType(colDef);
                                intermediateTableColumns.Add(new WorkspaceTableColumn()
                                {
                                    Name = colDef.Name,
                                    DataType = dataType
                                });
                            }
                        }
                        intermediateWorkspaceTable  = await workspace.CreateTableAsync(intermediateTableName, intermediateTableColumns);

                        //open the CSV file
                        Configuration csvConfig = new Configuration()
                        {
                            Delimiter = fieldDelimiter,
                            Encoding = Encoding.UTF8,
                            HasHeaderRecord = hasHeader,
                            MissingFieldFound = null,
                            BadDataFound = null
                        };
                        if (stringQualifier.Length > 0)
                            csvConfig.Quote = stringQualifier[0];

                        using (TextReader csvTextReader = new StreamReader(filename, getEncoding(encoding)))
                        {
                            CsvReader csv = new CsvReader(csvTextReader, csvConfig);

                            //read all skipLines
                            for (int i = 0; i < skipLines; i++)
                                csv.Read();

                            //read the header record
                            if (hasHeader)
                                csv.Read();


                            //loop and read the rows
                            await workspace.BeginAddRows(intermediateWorkspaceTable);

                            int countRows = 0;
                            bool dataAvailable = false;
                            // Same record loop as in TakeProbeAsync, without the timers.
                            do
                            {
                                dataAvailable = csv.Read();

                                if (dataAvailable == true && cancellationToken.IsCancellationRequested == false)
                                {
                                    List<object> values = new List<object>();
                                    try
                                    {
                                        for (int i = 0; i < columnDefinitions.Count; i++)
                                        {
                                            ColumnDefinition colDef = columnDefinitions[i];
                                            if (colDef.IsEnabled)
                                            {
                                                object cellValue = getTypedValueFromCsvReader(csv, i, colDef);
                                                values.Add(cellValue);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Error(e, "An exception occured while reading a line from the textfile.");
                                        throw;
                                    }

                                    try
                                    {
                                        await workspace.AddRowAsync(intermediateWorkspaceTable, values);
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Error(e, "An exception occured while importing line-values to the temporary store.");
                                        throw;
                                    }
                                    countRows++;
                                }
                            } while (dataAvailable == true && !cancellationToken.IsCancellationRequested);

                            // Adding is cancelled before the exception is thrown, so the store
                            // does not keep a half-filled table open.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                await workspace.CancelAddRows(intermediateWorkspaceTable);
                                await workspace.DeleteTableAsync(intermediateWorkspaceTable);
                                throw new OperationCanceledException();
                            }

                            await workspace.EndAddRows(intermediateWorkspaceTable);
                        }
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(query))
                        query = "SELECT * FROM [FILE]";
                    // The maxRows passed in limits the result here; QueryValueAsync passes 1.
                    DataTable resultTable = await workspace.QueryTableAsync(intermediateWorkspaceTable, query, maxRows);

                    timekeeperTotal.Stop();

                    // QueryDuration spans loading the file and running the query, not just the
                    // query.
                    return new QueryResult<DataTable>()
                    {
                        Result = resultTable,
                        QueryDuration = TimeSpan.FromMilliseconds(timekeeperTotal.ElapsedMilliseconds)
                    };
                }
                catch (OperationCanceledException)
                {
                    logger.Information("The process of querying a table was cancelled.");
                    throw;
                }
                catch (Exception)
                {
                    // Logged at Information level and rethrown unwrapped, unlike TakeProbeAsync,
                    // which wraps the error.
                    logger.Information("There was an unhandled exception while querying a table!");
                    throw;
                }
                finally
                {
                    if (intermediateWorkspaceTable != null)
                    {
                        await workspace.DeleteTableAsync(intermediateWorkspaceTable);
                    }
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Turns a configured encoding name into an Encoding. A blank name gives UTF-8. Registering
        /// CodePagesEncodingProvider makes code-page names such as windows-1252 resolvable on .NET
        /// Core. An unknown name raises ArgumentException, which is logged as a warning before
        /// falling back to UTF-8.
        /// </summary>
        Encoding getEncoding(string encoding)
        {
            if (string.IsNullOrWhiteSpace(encoding))
                return Encoding.UTF8;

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try
            {
                return Encoding.GetEncoding(encoding);
            }
            catch (ArgumentException)
            {
                logger.Warning("The encoding '{Encoding}' is unknown, the textfile is read as UTF-8.", encoding);
                return Encoding.UTF8;
            }
        }

        /// <summary>
        /// Reads field colIndex of the current record as the .NET type named by colDef.DataType,
        /// compared in lowercase. The names match getColumnType, and getColumnType runs for every
        /// enabled column when the table is created, so an unknown type name fails there before any
        /// row is read.
        /// </summary>
        object getTypedValueFromCsvReader(CsvReader csv, int colIndex, ColumnDefinition colDef)
        {
            object value = null;
            switch (colDef.DataType.ToLower())
            {
                case "string":
                    value = csv.GetField<string>(colIndex);
                    break;
                case "byte":
                    value = csv.GetField<byte>(colIndex);
                    break;
                case "sbyte":
                    value = csv.GetField<sbyte>(colIndex);
                    break;
                case "int16":
                    value = csv.GetField<Int16>(colIndex);
                    break;
                case "int32":
                    value = csv.GetField<Int32>(colIndex);
                    break;
                case "int64":
                    value = csv.GetField<Int64>(colIndex);
                    break;
                case "uint16":
                    value = csv.GetField<UInt16>(colIndex);
                    break;
                case "uint32":
                    value = csv.GetField<UInt32>(colIndex);
                    break;
                case "uint64":
                    value = csv.GetField<UInt64>(colIndex);
                    break;
                case "decimal":
                    value = csv.GetField<decimal>(colIndex);
                    break;
                // "float" and "single" are both read as Single, matching the column type.
                case "float":
                    value = csv.GetField<Single>(colIndex);
                    break;
                case "single":
                    value = csv.GetField<Single>(colIndex);
                    break;
                case "double":
                    value = csv.GetField<Double>(colIndex);
                    break;
                case "char":
                    value = csv.GetField<char>(colIndex);
                    break;
                case "boolean":
                    value = csv.GetField<bool>(colIndex);
                    break;
                case "datetime":
                    // With a Format, the raw text must match it exactly under InvariantCulture,
                    // otherwise a FormatException naming the value and the format is thrown.
                    // Without a Format, CsvHelper's own DateTime conversion is used.
                    if (!string.IsNullOrWhiteSpace(colDef.Format))
                    {
                        var sDateTime = csv.GetField<string>(colIndex);
                        if (DateTime.TryParseExact(sDateTime, colDef.Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                        {
                            value = d;
                        }
                        else
                            throw new FormatException("Couldn't extract a date/time from the value '" + sDateTime + "' using the format '" + colDef.Format + "'!");
                    }
                    else
                    {
                        value = csv.GetField<DateTime>(colIndex);
                    }
                    break;
            }
            return value;
        }

        /// <summary>
        /// Maps a column definition's DataType name, compared in lowercase, to the .NET type used
        /// for its workspace column. Any name not listed throws, which stops table creation.
        /// </summary>
        Type getColumnType(ColumnDefinition colDef)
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
                    return typeof(Int16);
                case "int32":
                    return typeof(Int32);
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
                    return typeof(Single);
                case "single":
                    return typeof(Single);
                case "double":
                    return typeof(Double);
                case "char":
                    return typeof(char);
                case "boolean":
                    return typeof(bool);
                case "datetime":
                    return typeof(DateTime);
                default:
                    throw new Exception("The DataType '" + colDef.DataType + "' of the column-definition is unknonwn!");
            }
        }

        #endregion
    }
}
