using Autofac;
using VELVERO.BrameLia.Common.Time;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Dataverse
{
    /// <summary>
    /// A class that implements the functions for dataverse-datasources. <br />
    /// Queries are OData-requests (e.g. <c>accounts?$select=name,revenue</c>) sent to the Web API of the dataverse-environment.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.IQueryEngine" />
    public class DataverseQueryEngine : IQueryEngine
    {
        /// <summary>
        /// The lifetime-scope.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataverseQueryEngine"/> class.
        /// </summary>
        /// <param name="lifetimeScope">The lifetime-scope.</param>
        /// <param name="logger">The logger.</param>
        public DataverseQueryEngine(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        /// <summary>
        /// Tests the connectivity to a datasource asynchronously by calling the WhoAmI-function of the Web API. <br />
        /// Returns a value indicating if the connection has been established.
        /// </summary>
        /// <param name="datasource">The datasource to connect to.</param>
        /// <param name="options">An instance of ExecutionOptions. (Not used in this implementation)</param>
        /// <returns>
        /// True if the connection has been established successfully, otherwise false.
        /// </returns>
        public async Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            try
            {
                HttpClientBuilder httpClientBuilder = lifetimeScope.Resolve<HttpClientBuilder>();
                using (HttpClient client = await httpClientBuilder.BuildAsync(datasource, 60))
                using (HttpResponseMessage response = await client.GetAsync(new Uri(client.BaseAddress, "WhoAmI")))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured while establishing the connection!", ex);
            }
        }

        /// <summary>
        /// Gets a value indicating if the QueryEngine can test a connection to a datasource.
        /// </summary>
        /// <value>
        /// True if the QueryEngine can test a connection; False if the QueryEngine cannot test a connection.
        /// </value>
        public bool CanTestConnectivity => true;

        /// <summary>
        /// Takes a probe asynchronously. <br />
        /// The result is always returned as a transient result.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="probe">The probe.</param>
        /// <param name="dynamicProbe">The evaluated probe with a concrete OData-query.</param>
        /// <param name="options">The ExecutionOptions.</param>
        /// <param name="workspace">The Workspace. (Not used in this implementation)</param>
        /// <param name="mode">The storage mode.</param>
        /// <param name="permanentStorageUri">The permanent storage URI. (Not used in this implementation)</param>
        /// <param name="maxRows">The maximum number of rows to read.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        public async Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe,
            ExecutionOptions options, IWorkspace workspace,
            TakeProbeMode mode = TakeProbeMode.Permanent,
            string permanentStorageUri = null,
            int? maxRows = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            DataTableExtractor extractor = lifetimeScope.Resolve<DataTableExtractor>();

            TakeProbeResult result = new TakeProbeTransientResult();
            Timekeeper timekeeperTotal = new Timekeeper(); //total duration
            Timekeeper timekeeperRead = new Timekeeper(); //time for the requests
            Timekeeper timekeeperConvert = new Timekeeper(); //time for converting the JSON-records into a table
            timekeeperTotal.Start();

            string query = dynamicProbe.Query;
            try
            {
                QueryHelper queryHelper = lifetimeScope.Resolve<QueryHelper>();
                query = queryHelper.ApplyQueryParameters(dynamicProbe.Query, DialectType.OData, options?.Parameters);

                //restricted output-size for some extractors
                if (dynamicProbe.Extraction == ProbeExtraction.FirstCell
                    || dynamicProbe.Extraction == ProbeExtraction.FirstRow
                    || dynamicProbe.Extraction == ProbeExtraction.SpecificCell
                    || dynamicProbe.Extraction == ProbeExtraction.SpecificCells)
                {
                    maxRows = 1;
                }

                timekeeperRead.Start();
                List<JObject> records = await readRecordsAsync(datasource, query, dynamicProbe.QueryTimeout, maxRows, cancellationToken);
                timekeeperRead.Pause();

                timekeeperConvert.Start();
                DataTable dt = toDataTable(records);
                timekeeperConvert.Pause();

                //perform the actual extraction
                object value = null;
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

                    default:
                        throw new Exception($"The extraction-method '{dynamicProbe.Extraction}' is not available for dataverse datasources!");
                }

                var transientResult = (TakeProbeTransientResult)result;
                transientResult.TransientProbeValue = value;

                timekeeperTotal.Stop();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                logger.Information("The process of taking the probe {ProbeId} was cancelled.", dynamicProbe.ProbeId);
                throw;
            }
            catch (Exception ex)
            {
                timekeeperTotal.Stop();
                throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", ex)
                {
                    Query = query,
                    TotalDuration = timekeeperTotal.ElapsedMilliseconds,
                    ReadDuration = timekeeperRead.ElapsedMilliseconds,
                    ConvertDuration = timekeeperConvert.ElapsedMilliseconds,
                    OtherDuration = timekeeperTotal.ElapsedMilliseconds - timekeeperRead.ElapsedMilliseconds - timekeeperConvert.ElapsedMilliseconds
                };
            }
            finally
            {
                result.TotalDuration = timekeeperTotal.ElapsedMilliseconds;
                result.ReadDuration = timekeeperRead.ElapsedMilliseconds;
                result.ConvertDuration = timekeeperConvert.ElapsedMilliseconds;
                result.OtherDuration = result.TotalDuration - result.ReadDuration - result.ConvertDuration;
                result.Query = query;
            }
            return result;
        }

        /// <summary>
        /// Queries a single value from a datasource by taking the first field in the first result-record. <br />
        /// Returns the value as the requested concrete return-value.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The OData-query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing the requested concrete return-value.
        /// </returns>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            QueryResult<DataTable> qr = await queryDataTableAsync(datasource, query, timeout, 1, cancellationToken);

            object value = null;
            if (qr.Result.Rows.Count > 0 && qr.Result.Columns.Count > 0)
            {
                value = qr.Result.Rows[0][0];
            }

            return new QueryResult<TResult>()
            {
                Result = convertValue<TResult>(value),
                QueryDuration = qr.QueryDuration
            };
        }

        /// <summary>
        /// Queries a list of values from a datasource by taking the first field in all result-records. <br />
        /// Returns the values as a list of the requested concrete return-value.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The OData-query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing a list of the requested concrete return-value.
        /// </returns>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            QueryResult<DataTable> qr = await queryDataTableAsync(datasource, query, timeout, null, cancellationToken);

            List<TResult> resultList = new List<TResult>();
            if (qr.Result.Columns.Count > 0)
            {
                foreach (DataRow row in qr.Result.Rows)
                {
                    resultList.Add(convertValue<TResult>(row[0]));
                }
            }

            return new QueryResult<IList<TResult>>()
            {
                Result = resultList,
                QueryDuration = qr.QueryDuration
            };
        }

        /// <summary>
        /// Queries a datatable from a datasource. <br />
        /// Returns the data as a concrete System.Data.DataTable.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The OData-query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing a DataTable.
        /// </returns>
        public Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return queryDataTableAsync(datasource, query, timeout, null, cancellationToken);
        }

        /// <summary>
        /// Executes a database-command on a datasource.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="command">The command.</param>
        /// <param name="timeout">The number of seconds to wait for the command to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A CommandResult.
        /// </returns>
        /// <exception cref="NotImplementedException">This feature is not available on a dataverse datasource!</exception>
        public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException("This feature is not available on a dataverse datasource!");
        }

        private async Task<QueryResult<DataTable>> queryDataTableAsync(Datasource datasource, string query, int timeout, int? maxRows, CancellationToken cancellationToken)
        {
            var stopwatch = new Stopwatch();
            try
            {
                stopwatch.Start();
                List<JObject> records = await readRecordsAsync(datasource, query, timeout, maxRows, cancellationToken);
                DataTable dataTable = toDataTable(records);
                stopwatch.Stop();

                return new QueryResult<DataTable>()
                {
                    Result = dataTable,
                    QueryDuration = stopwatch.Elapsed
                };
            }
            catch (Exception ex)
            {
                if (stopwatch.IsRunning) { stopwatch.Stop(); }
                throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", ex) { Duration = stopwatch.ElapsedMilliseconds, Query = query };
            }
        }

        /// <summary>
        /// Sends the OData-query to the Web API and reads the returned records, following the next-links of paged results.
        /// </summary>
        private async Task<List<JObject>> readRecordsAsync(Datasource datasource, string query, int timeout, int? maxRows, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new Exception("The query is missing!");
            }

            var records = new List<JObject>();

            HttpClientBuilder httpClientBuilder = lifetimeScope.Resolve<HttpClientBuilder>();
            using (HttpClient client = await httpClientBuilder.BuildAsync(datasource, timeout, cancellationToken))
            {
                query = query.Trim();
                string requestUrl = (query.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || query.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                    ? query
                    : client.BaseAddress.AbsoluteUri + query.TrimStart('/');

                while (requestUrl != null)
                {
                    logger.Debug("Sending HTTP-Request to: {URL}.", new Uri(requestUrl).GetLeftPart(UriPartial.Path));

                    string responseString;
                    using (HttpResponseMessage response = await client.GetAsync(new Uri(requestUrl), cancellationToken))
                    {
                        responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception($"The Web API answered with {(int)response.StatusCode} {response.ReasonPhrase}: {responseString}");
                        }
                    }

                    JToken root = parseJson(responseString);
                    requestUrl = null;

                    if (root is JObject jObject && jObject["value"] is JArray jValues)
                    {
                        // a collection of records
                        records.AddRange(jValues.OfType<JObject>());
                        requestUrl = (string)jObject["@odata.nextLink"];
                    }
                    else if (root is JObject)
                    {
                        // a single record
                        records.Add((JObject)root);
                    }
                    else
                    {
                        // a single value, e.g. the result of $count
                        records.Add(new JObject(new JProperty("value", root)));
                    }

                    if (maxRows.HasValue && records.Count >= maxRows.Value)
                    {
                        records.RemoveRange(maxRows.Value, records.Count - maxRows.Value);
                        requestUrl = null;
                    }
                }
            }

            return records;
        }

        private JToken parseJson(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.DateTime;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// Transforms the JSON-records into a DataTable. The columns are the properties of the records in the order they appear; 
        /// annotations (names containing '@') are left out.
        /// </summary>
        private DataTable toDataTable(List<JObject> records)
        {
            var columnNames = new List<string>();
            var columnTokenTypes = new Dictionary<string, HashSet<JTokenType>>();

            foreach (JObject record in records)
            {
                foreach (JProperty property in record.Properties())
                {
                    if (property.Name.Contains("@")) continue;

                    if (!columnTokenTypes.ContainsKey(property.Name))
                    {
                        columnNames.Add(property.Name);
                        columnTokenTypes.Add(property.Name, new HashSet<JTokenType>());
                    }
                    if (property.Value.Type != JTokenType.Null && property.Value.Type != JTokenType.Undefined)
                    {
                        columnTokenTypes[property.Name].Add(property.Value.Type);
                    }
                }
            }

            var dt = new DataTable();
            foreach (string columnName in columnNames)
            {
                dt.Columns.Add(new DataColumn()
                {
                    ColumnName = columnName,
                    Caption = columnName,
                    AllowDBNull = true,
                    DataType = getColumnType(columnTokenTypes[columnName])
                });
            }

            foreach (JObject record in records)
            {
                DataRow row = dt.NewRow();
                foreach (DataColumn column in dt.Columns)
                {
                    JToken token = record[column.ColumnName];
                    if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                    {
                        row[column] = DBNull.Value;
                    }
                    else if (token is JValue jValue)
                    {
                        row[column] = column.DataType == typeof(string)
                            ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture)
                            : Convert.ChangeType(jValue.Value, column.DataType, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // expanded records or collections are kept as JSON
                        row[column] = token.ToString(Formatting.None);
                    }
                }
                dt.Rows.Add(row);
            }

            return dt;
        }

        private Type getColumnType(HashSet<JTokenType> tokenTypes)
        {
            if (tokenTypes.Count == 0) return typeof(string);
            if (tokenTypes.All(t => t == JTokenType.Integer)) return typeof(long);
            if (tokenTypes.All(t => t == JTokenType.Integer || t == JTokenType.Float)) return typeof(decimal);
            if (tokenTypes.All(t => t == JTokenType.Boolean)) return typeof(bool);
            if (tokenTypes.All(t => t == JTokenType.Date)) return typeof(DateTime);
            return typeof(string);
        }

        private TResult convertValue<TResult>(object value)
        {
            if (value == null || value == DBNull.Value) return default(TResult);
            if (value is TResult) return (TResult)value;

            Type targetType = Nullable.GetUnderlyingType(typeof(TResult)) ?? typeof(TResult);
            return (TResult)Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
    }
}
