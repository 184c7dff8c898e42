using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.REST
{
    /// <summary>
    /// A class that implements function for REST-APIs.
    /// </summary>
    /// <seealso cref="VELVERO.BrameLia.Server.Engine.Datasources.IQueryEngine" />
    public class RestQueryEngine : IQueryEngine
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
        /// Initializes a new instance of the <see cref="RestQueryEngine"/> class.
        /// </summary>
        /// <param name="lifetimeScope">The lifetime-scope.</param>
        /// <param name="logger">The logger.</param>
        public RestQueryEngine(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        /// <summary>
        /// Tests the connectivity to a datasource asynchronously. <br />
        /// Returns a value indicating if the connection has been established.
        /// </summary>
        /// <param name="datasource">The datasource to connect to.</param>
        /// <param name="options">An instance of ExecutionOptions. (Not used in this implementation)</param>
        /// <returns>
        /// True if the connection has been established successfully, otherwise false.
        /// </returns>
        /// <exception cref="NotImplementedException">This feature has not been implemented yet for REST-API-datasources!</exception>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets a value indicating if the QueryEngine can test a connection to a datasource.
        /// </summary>
        /// <value>
        /// True if the QueryEngine can test a connection; False if the QueryEngine cannot test a connection.
        /// </value>
        public bool CanTestConnectivity => false;

        /// <summary>
        /// Takes a probe asynchronously. <br />
        /// Optionally the result can be passed to a permanent storage.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="probe">The probe.</param>
        /// <param name="dynamicProbe">The evaluated probe with a concrete SQL-query.</param>
        /// <param name="options">The ExecutionOptions.</param>
        /// <param name="workspace">The Workspace.</param>
        /// <param name="mode">The storage mode.</param>
        /// <param name="permanentStorageUri">The permanent storage URI.</param>
        /// <param name="maxRows">The maximum number of allowed rows. Only aplicable if TakeProbeMode is set to TakeProbeMode.Transient. (Not used in this implementation)</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        public async Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe,
            ExecutionOptions options, IWorkspace workspace,
            TakeProbeMode mode = TakeProbeMode.Permanent,
            String permanentStorageUri = null,
            Int32? maxRows = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
                var stopwatch = new Stopwatch();
                TakeProbeTransientResult takeProbeResult = new TakeProbeTransientResult();

                try
                {
                    JObject jsQuery = JObject.Parse(dynamicProbe.Query);
                    JObject jsConnectionString = JObject.Parse(datasource.ConnectionStringProtected);

                    //Create a WebRequest
                    RestRequestBuilder restRequestBuilder = lifetimeScope.Resolve<RestRequestBuilder>();
                    HttpWebRequest request = restRequestBuilder.Build(datasource, dynamicProbe, options);

                    logger.Debug("Sending HTTP-Request to: {URL}.", request.RequestUri.GetLeftPart(UriPartial.Path));
                    stopwatch.Start();

                    //Execute the request and get the response
                    String response = String.Empty;
                    using (cancellationToken.Register(() => request.Abort()))
                    using (HttpWebResponse webResponse = (HttpWebResponse)await request.GetResponseAsync())
                    {
                        //Get the stream containing content returned by the server.
                        Stream dataStream = webResponse.GetResponseStream();
                        //Open the stream using a StreamReader for easy access.
                        StreamReader reader = new StreamReader(dataStream);
                        //Read the content.
                        response = reader.ReadToEnd();
                        //Clean up the streams.
                        reader.Close();
                        //Clean up the streams.
                        dataStream.Close();
                    }

                    stopwatch.Stop();

                    //Extract the data and process it
                    takeProbeResult = await extractAsync(jsQuery, response, dynamicProbe);
                }
                catch (Exception ex)
                {
                    if (stopwatch.IsRunning) stopwatch.Stop();

                    Int32 duration = (Int32)stopwatch.ElapsedMilliseconds;
                    throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", ex)
                    {
                        TotalDuration = duration,
                        Query = dynamicProbe.Query
                    };
                }
                finally
                {
                    if (stopwatch.IsRunning) stopwatch.Stop();
                    takeProbeResult.TotalDuration = (Int32)stopwatch.ElapsedMilliseconds;
                    takeProbeResult.Query = dynamicProbe.Query;
                }

            return takeProbeResult;
        }

        /// <summary>
        /// Queries a single value from a datasource by taking the first field in the first result-record. <br />
        /// Returns the value as the requested concrete return-value.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing the requested concrete return-value.
        /// </returns>
        /// <exception cref="NotImplementedException">This feature has not been implemented yet for REST-API-datasources!</exception>
        public Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, String query, Int32 timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException("This feature has not been implemented yet for REST-API datasources!");
        }

        /// <summary>
        /// Queries a list of values from a datasource by taking the first field in all result-records. <br />
        /// Returns the values as a list of the requested concrete return-value.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing a list of the requested concrete return-value.
        /// </returns>
        /// <exception cref="NotImplementedException">This feature has not been implemented yet for REST-API-datasources!</exception>
        public Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, String query, Int32 timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException("This feature has not been implemented yet for REST-API datasources!");
        }

        /// <summary>
        /// Queries a datatable from a datasource. <br />
        /// Returns the data as a concrete System.Data.DataTable.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="query">The query.</param>
        /// <param name="timeout">The number of seconds to wait for the query to complete.</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>
        /// A QueryResult containing a DataTable.
        /// </returns>
        /// <exception cref="NotImplementedException">This feature has not been implemented yet for REST-API-datasources!</exception>
        public Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, String query, Int32 timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException("This feature has not been implemented yet for REST-API datasources!");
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
        /// <exception cref="NotImplementedException">This feature has not been implemented yet for REST-API-datasources!</exception>
        public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, String command, Int32 timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException("This feature has not been implemented yet for REST-API datasources!");
        }


        private async Task<TakeProbeTransientResult> extractAsync(JObject jQuery, string responseString, DynamicProbe dynamicProbe)
        {
            String responseContentType = getPropertyValue(jQuery, "responseContentType", (String)null);

            object parsedResponse = null;

            // Deserialize the response based on the content-type
            if (responseContentType?.ToUpper() == "APPLICATION/JSON")
            {
                parsedResponse = JsonConvert.DeserializeObject<object>(responseString);
            }
            else
            {
                throw new NotImplementedException($"The response content-type '{responseContentType}' has not been implemented yet!");
            }

            String extractScript = getPropertyValue(jQuery, "extractScript", (String)null);


            RestScriptGlobals globals = new RestScriptGlobals()
            {
                Response = parsedResponse
            };

            var options = ScriptOptions.Default
                .WithImports("System", "System.Collections", "System.Collections.Generic", "System.Data", "System.Linq")
                .WithReferences(typeof(RestQueryEngine).Assembly);

            Microsoft.CodeAnalysis.Scripting.Script<Object> script;
            Object result;

            // Compile the script
            try
            {
                script = CSharpScript.Create(extractScript, options, typeof(RestScriptGlobals));
                var compilationResults = script.Compile().Where(msg => msg.Severity == DiagnosticSeverity.Error).ToList();
                if (compilationResults.Count > 0)
                {
                    compilationResults.ForEach(error => { logger.Error("Script-Error: {Message}", error.GetMessage()); });
                    throw new ScriptCompilationException("Cannot execute the ControlScript because there are script errors that need to be fixed.", compilationResults);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured during script-compilation!", ex);
            }

            // Execute the script
            try
            {
                // Run Syntaxtree ScriptSheet
                var scriptState = await script.RunAsync(globals);
                result = scriptState.ReturnValue;
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured during script-execution!", ex);
            }


            TakeProbeTransientResult probeResult = null;

            // Evaluate the value
            if (responseContentType.ToUpper() == "APPLICATION/JSON")
            {
                probeResult = extractJson(result, dynamicProbe);
            }
            else
            {
                throw new NotImplementedException($"The response content-type '{responseContentType}' has not been implemented yet!");
            }

            return probeResult;
        }

        private TakeProbeTransientResult extractJson(Object value, DynamicProbe dynamicProbe)
        {
            Object probeValue = null;
            if (value is Object[,])
            {
                //Transform the Object[,] into a DataTable
                var arr = (Object[,])value;

                var dt = new DataTable();

                List<int> identityColumns = new List<int>();
                if (!String.IsNullOrWhiteSpace(dynamicProbe.IdentityColumn))
                {
                    identityColumns = dynamicProbe.IdentityColumn.Split(';')
                         .Where(tkn => !String.IsNullOrWhiteSpace(tkn))
                         .Select(tkn => int.Parse(tkn)).ToList();
                }

                var primaryKeyColumns = new List<String>();

                for (int colIndex = 0; colIndex < arr.GetLength(1); colIndex++)
                {
                    Type type = typeof(String);
                    if (arr.GetLength(0) > 0)
                    {
                        var obj = Enumerable.Range(0, arr.GetLength(0)).Select(r => convertJsonValue(arr[r, colIndex])).FirstOrDefault(o => o != null);
                        type = obj?.GetType() ?? typeof(String);
                    }

                    String colName = $"Column {colIndex}";
                    DataColumn col = new DataColumn()
                    {
                        ColumnName = colName,
                        Caption = colName,
                        AllowDBNull = true,
                        DataType = type
                    };

                    if (identityColumns.Contains(colIndex))
                    {
                        var identityIndex = dynamicProbe.IdentityColumn.Split(';')
                            .Where(tkn => !String.IsNullOrWhiteSpace(tkn))
                            .Select(tkn => int.Parse(tkn)).ToList().FindIndex(i => i.Equals(colIndex));

                        col.ExtendedProperties.Add("KeyOrdinal", identityIndex);
                        primaryKeyColumns.Add(colName);
                    }

                    dt.Columns.Add(col);
                }

                for (int rowIndex = 0; rowIndex < arr.GetLength(0); rowIndex++)
                {
                    List<Object> rowItems = new List<object>();
                    //Add the columns
                    for (int colIndex = 0; colIndex < arr.GetLength(1); colIndex++)
                    {
                        var item = arr[rowIndex, colIndex];
                        //Convert to a type that can be handled by the datatable
                        item = convertJsonValue(item);
                        rowItems.Add(item);
                    }
                    dt.Rows.Add(rowItems.ToArray());
                }

                probeValue = dt;
            }
            else if (value is Object[])
            {
                //Transform the Object[] into a DataTable
                //One-dimensional-arrays are handled as 2D-arrays (each value of the array is represented as a single record in a datatable)
                var arr = (Object[])value;
                var dt = new DataTable();
                dt.Columns.Add("Column 0");

                foreach (var value_ in arr)
                {
                    var item = convertJsonValue(value_);
                    dt.Rows.Add(new Object[] { item });
                }
                probeValue = dt;
            }
            else
            {
                probeValue = convertJsonValue(value);
            }

            return new TakeProbeTransientResult()
            {
                TransientProbeValue = probeValue
            };
        }

        private Object convertJsonValue(Object item)
        {
            var newItem = item;
            if (newItem is JValue)
            {
                newItem = ((JValue)newItem).Value;
            }

            return newItem;
        }

        private T getPropertyValue<T>(JToken jsonNode, String propertyName, T defaultValue = default(T))
        {
            var property = jsonNode.OfType<JProperty>().Where(prop => prop.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            if (property == null) return defaultValue;

            T converted;
            if (typeof(T).IsEnum)
            {
                try
                {
                    converted = (T)Enum.Parse(typeof(T), property.Value.ToString(), true);
                }
                catch
                {
                    throw new Exception($"Invalid value '{property.Value}' for property '{propertyName}'!");
                }
            }
            else
            {
                if (typeof(T) == typeof(JToken)) return (T)(object)property.Value;
                if (typeof(T) == typeof(JArray)) return (T)(object)property.Value;
                if (typeof(T) == typeof(JObject)) return (T)(object)property.Value;

                if (typeof(T).GetInterfaces().Contains(typeof(IConvertible)) == false)
                {
                    throw new Exception("The return-type " + typeof(T).Name + " doesn't implement IConvertible!");
                }

                converted = (T)Convert.ChangeType(property.Value, typeof(T));
            }

            return converted;
        }
    }

    public class RestScriptGlobals
    {
        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        /// <value>
        /// The response. Can be a single value, single column or single row or a complete table.
        /// </value>
        public Object Response { get; set; }
    }

}
