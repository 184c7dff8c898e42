/*
 * Tests connectivity, takes probes, runs scalar, list and table queries, and executes non-query
 * commands against ODBC datasources. Every operation starts impersonation from the datasource and
 * a parameter set and substitutes those parameters into the protected connection string. It then
 * opens a fresh OdbcConnection, does its work, and closes and disposes the connection and then the
 * impersonation in a finally block. All operations except the connectivity test time their work
 * with a stopwatch. Probes take parameters from the execution options, while the query and command
 * methods load global instance parameters through services resolved from a child Autofac scope.
 * Failures become TakeProbeException or QueryException carrying the elapsed milliseconds and the
 * query text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Odbc
{
    public class OdbcQueryEngine : IQueryEngine
    {
        /// <summary>
        /// Root scope from which helpers are resolved; the query and command methods open a child
        /// scope from it so that what they resolve is released when that scope is disposed.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        public OdbcQueryEngine(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        #region TestConnectivityAsync

        /// <summary>
        /// Runs synchronously and returns an already completed task: true when Open leaves the
        /// connection in the Open state. Any failure inside the try, such as in impersonation,
        /// parameter substitution or Open, is wrapped in a plain Exception.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            Impersonation impersonationContext = null;
            OdbcConnection testConnection = null;
            var queryHelper = lifetimeScope.Resolve<QueryHelper>();
            try
            {
                // Impersonation begins before the connection is built and opened, so opening
                // happens while it is in effect.
                impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                var connectionstring = datasource.ConnectionStringProtected;
                connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, options.Parameters);
                // The parameter-substituted string is used only for this connection; the
                // datasource's own string is not changed.
                testConnection = new OdbcConnection(connectionstring);
                testConnection.Open();
                return Task.FromResult(testConnection.State == ConnectionState.Open);
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured while establishing the connection!", ex);
            }
            finally
            {
                if (testConnection != null)
                {
                    if (testConnection.State == ConnectionState.Open)
                    {
                        testConnection.Close();
                    }
                    testConnection.Dispose();
                }
                // Disposed after the connection, so impersonation is still active while the
                // connection closes.
                impersonationContext?.Dispose();
            }
        }

        public bool CanTestConnectivity => true;

        #endregion TestConnectivityAsync
        #region TakeProbeAsync

        /// <summary>
        /// Applies the options' parameters to the probe query, runs it with the probe's timeout and
        /// reduces the reader to a value according to the probe's extraction mode. It returns a
        /// transient result holding that value, the duration and the final query text.
        /// </summary>
        public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace,
            TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNew<TakeProbeResult>(() =>
            {
                var queryHelper = lifetimeScope.Resolve<QueryHelper>();
                var dataReaderExtractor = lifetimeScope.Resolve<DataReaderExtractor>();
                // Declared outside the try blocks so both catch handlers can attach the query
                // text; it stays null if parameter substitution fails.
                string extractionQuery = null;
                Impersonation impersonationContext = null;
                OdbcConnection probeConnection = null;
                try
                {
                    // Impersonation starts before the stopwatch, so its cost is not part of the
                    // reported duration.
                    impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                    // Timing covers building the connection string and connection, opening it and
                    // executing the reader; extraction runs after Stop and is not counted.
                    var stopwatch = new Stopwatch();
                    int totalMilliseconds;
                    object valueObject = null;

                    // Query parameters come from the execution options and are applied according
                    // to the datasource's dialect id.
                    extractionQuery = queryHelper.ApplyQueryParameters(dynamicProbe.Query, (Domain.DialectType)datasource.DialectId, options.Parameters);

                    try
                    {
                        stopwatch.Start();

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, options.Parameters);
                        probeConnection = new OdbcConnection(connectionstring);

                        var probeCommand = new OdbcCommand(extractionQuery, probeConnection);
                        // The timeout comes from the probe, not from a method argument as in the
                        // query methods.
                        probeCommand.CommandTimeout = dynamicProbe.QueryTimeout;

                        probeConnection.Open();

                        var reader = probeCommand.ExecuteReader();
                        stopwatch.Stop();

                        // When the reader is null, valueObject stays null and a result with a null
                        // value is returned.
                        if (reader != null)
                        {
                            // Each supported mode hands the open reader to the matching
                            // DataReaderExtractor method. NotSet, DataFrame, NonQuery and any
                            // unknown value throw, and the catch below turns that into a
                            // TakeProbeException.
                            switch (dynamicProbe.Extraction)
                            {
                                case ProbeExtraction.FirstCell:
                                    valueObject = dataReaderExtractor.ExtractFirstCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCell:
                                    valueObject = dataReaderExtractor.ExtractSpecificCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCells:
                                    valueObject = dataReaderExtractor.ExtractSpecificCells(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.FirstRow:
                                    valueObject = dataReaderExtractor.ExtractFirstRow(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificColumns:
                                    valueObject = dataReaderExtractor.ExtractSpecificColumns(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.AllRows:
                                    valueObject = dataReaderExtractor.ExtractAllRows(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.Function:
                                    valueObject = dataReaderExtractor.ExtractFunction(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.NotSet:
                                case ProbeExtraction.DataFrame:
                                case ProbeExtraction.NonQuery:
                                default:
                                    throw new Exception(
                                        $"The extraction-method '{dynamicProbe.Extraction}' is not available yet for ODBC datasources!");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The stopwatch may still be running if opening or executing failed; the
                        // time up to the failure goes onto the exception.
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        // The inner exception is kept, and the probe id appears in the message.
                        throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", ex) { TotalDuration = totalMilliseconds, Query = extractionQuery };
                    }
                    finally
                    {
                        // Runs on success and on failure; on success it records the duration that
                        // the result reports, after the stopwatch has already stopped.
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        // The state check avoids closing a connection that never opened, for
                        // example when Open itself threw.
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                        {
                            probeConnection.Close();
                        }
                        probeConnection?.Dispose();
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }
                    // Built only after cleanup has finished, so the connection is closed before
                    // the caller receives the value.
                    return new TakeProbeTransientResult { TotalDuration = totalMilliseconds, TransientProbeValue = valueObject, Query = extractionQuery };
                }
                catch (TakeProbeException)
                {
                    // These already carry duration and query from the inner catch, so they pass
                    // through unchanged instead of being wrapped again.
                    throw;
                }
                catch (Exception ex)
                {
                    // Covers failures before timing began, such as impersonation or parameter
                    // substitution; no duration is set, and Query is null when substitution itself
                    // failed.
                    throw new TakeProbeException($"An unhandled exception occured while taking the ODBC-probe.", ex) { Query = extractionQuery };
                }
            });
        }

        #endregion TakeProbeAsync
        #region QueryValueAsync

        /// <summary>
        /// Runs a query expected to yield one value and casts it to TResult. Global instance
        /// parameters drive impersonation and the connection string, but the query text is executed
        /// as given, without parameter substitution. A result with no rows leaves the value null,
        /// and for a value-type TResult that null makes the cast throw, which the outer catch
        /// wraps.
        /// </summary>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Assigned in the finally block and read afterwards when the result is built.
            var totalMilliseconds = default(int);
            try
            {
                object valueObject = null;
                var stopwatch = new Stopwatch();
                // The child scope limits the lifetime of the services resolved for this single
                // call.
                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    Impersonation impersonationContext = null;
                    OdbcConnection probeConnection = null;
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        // Only Global-scope parameters are loaded. Dictionary.Add throws on a
                        // repeated name, and that error surfaces as a QueryException.
                        foreach (var parameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(parameter);
                            parameters.Add(parameter.Name, parameterValue);
                        }
                        // Impersonation and connection-string substitution use these global
                        // parameters, not execution options as TakeProbeAsync does.
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OdbcConnection(connectionstring);

                        var probeCommand = new OdbcCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        // Timing starts after parameter loading and impersonation, so it measures
                        // only opening and executing.
                        stopwatch.Start();
                        probeConnection.Open();
                        // SingleRow tells the provider that one row is expected, and only the
                        // first row is read below.
                        var reader = await probeCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                        stopwatch.Stop();
                        if (reader != null)
                        {
                            // With no rows, valueObject stays null.
                            if (reader.Read())
                            {
                                valueObject = getValueFromTSQLresult(reader);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Also catches failures in parameter loading and impersonation; those
                        // happen before Start, so their recorded duration is 0.
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", ex) { Duration = totalMilliseconds, Query = query };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        // Skips Close when Open never succeeded, but still disposes whatever
                        // connection object was created.
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                        {
                            probeConnection.Close();
                        }
                        probeConnection?.Dispose();
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // Unboxing cast done after cleanup: a single INTEGER column gives a boxed int,
                    // so TResult int or object works, while long throws InvalidCastException,
                    // which the outer catch wraps.
                    var result = (TResult)valueObject;

                    return new QueryResult<TResult>()
                    {
                        Result = result,
                        QueryDuration = TimeSpan.FromMilliseconds(totalMilliseconds)
                    };
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the QueryException above, is wrapped once more, so
                // callers find the QueryException as the inner exception.
                throw new Exception("An exception occured while querying an ODBC datasource.", ex);
            }
        }

        /// <summary>
        /// Reads the current row only. A single column is returned whatever its name; otherwise the
        /// column named PROBEVALUE, in any case, is used, and null is returned when there is none.
        /// </summary>
        private static object getValueFromTSQLresult(IDataReader reader)
        {
            object valueObject = null;
            if (reader.FieldCount == 1)
            {
                valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, 0);
            }
            else
            {
                //if there are more than one columns, try to get value from the column named PROBEVALUE
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // The loop does not stop at a match, so with columns (ID, ProbeValue) index 1
                    // is used, and with two matching columns the last one is used.
                    if (reader.GetName(i).ToUpper() == "PROBEVALUE")
                    {
                        valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, i);
                    }
                }
            }
            return valueObject;
        }

        #endregion QueryValueAsync
        #region QueryListAsync

        /// <summary>
        /// Follows the same steps as QueryValueAsync but collects one value per row and casts each
        /// to TResult. A query with no rows gives a null Result rather than an empty list.
        /// </summary>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var totalMilliseconds = default(int);
            try
            {
                IList<object> valueObject = null;
                var stopwatch = new Stopwatch();
                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();
                    Impersonation impersonationContext = null;
                    OdbcConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var parameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(parameter);
                            parameters.Add(parameter.Name, parameterValue);
                        }
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OdbcConnection(connectionstring);

                        var probeCommand = new OdbcCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();
                        probeConnection.Open();
                        // The default behaviour leaves all rows available to the list helper.
                        var reader = await probeCommand.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);
                        stopwatch.Stop();
                        if (reader != null)
                        {
                            // This Read positions the reader on the first row, which
                            // getListFromTSQLresult expects before its do-while loop.
                            if (reader.Read())
                            {
                                valueObject = getListFromTSQLresult(reader);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", ex) { Duration = totalMilliseconds, Query = query };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                        {
                            probeConnection.Close();
                        }
                        probeConnection?.Dispose();
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // Cast<TResult> unboxes each element while ToList enumerates, so an INTEGER
                    // column requested as long, or a null element with a value-type TResult,
                    // throws there and is wrapped by the outer catch.
                    IList<TResult> result = valueObject?.Cast<TResult>().ToList();
                    return new QueryResult<IList<TResult>>()
                    {
                        Result = result,
                        QueryDuration = TimeSpan.FromMilliseconds(totalMilliseconds)
                    };
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured while querying an ODBC datasource.", ex);
            }
        }

        /// <summary>
        /// Uses a do-while because the caller has already moved to the first row: the current row
        /// is added, then Read advances until it returns false. Each row adds exactly one entry,
        /// null when the value is DBNull or when there are several columns and none is named
        /// PROBEVALUE; for example, three rows of (A, B) give [null, null, null].
        /// </summary>
        private static IList<object> getListFromTSQLresult(IDataReader reader)
        {
            var valueObject = new List<object>();
            do
            {
                object obj = null;
                if (reader.FieldCount == 1)
                {
                    obj = OdbcQueryEngineCommons.GetTypedValue(reader, 0);
                }
                else
                {
                    //if there are more than one columns, try to get value from the column named PROBEVALUE
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // As in the scalar helper, the last column named PROBEVALUE in any case
                        // wins.
                        if (reader.GetName(i).ToUpper() == "PROBEVALUE")
                        {
                            obj = OdbcQueryEngineCommons.GetTypedValue(reader, i);
                        }
                    }
                }
                valueObject.Add(obj);
            } while (reader.Read());

            return valueObject;
        }

        #endregion QueryListAsync
        #region QueryTableAsync

        /// <summary>
        /// Fills a DataTable with the whole result through an OdbcDataAdapter and returns it
        /// together with the duration. The table is returned even when it has no rows.
        /// </summary>
        public async Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var totalMilliseconds = default(int);
            try
            {
                // Created before the scope so it can be returned after the connection has been
                // closed and disposed.
                var dataTable = new DataTable();
                var stopwatch = new Stopwatch();
                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();
                    Impersonation impersonationContext = null;
                    OdbcConnection probeConnection = null;
                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var parameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(parameter);
                            parameters.Add(parameter.Name, parameterValue);
                        }
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OdbcConnection(connectionstring);

                        var probeCommand = new OdbcCommand(query, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();
                        // The connection is opened before Fill; the adapter leaves an already open
                        // connection open, so the finally block still has to close it.
                        await probeConnection.OpenAsync();
                        var adapter = new OdbcDataAdapter(probeCommand);
                        // Fill runs synchronously and does not observe the cancellation token, so
                        // cancellation has no effect once filling has started.
                        adapter.Fill(dataTable);
                        // Timing covers opening the connection and filling the table, including
                        // reading every row.
                        stopwatch.Stop();
                    }
                    catch (Exception ex)
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", ex) { Duration = totalMilliseconds, Query = query };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                        {
                            probeConnection.Close();
                        }
                        probeConnection?.Dispose();
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }
                    return new QueryResult<DataTable>()
                    {
                        Result = dataTable,
                        QueryDuration = TimeSpan.FromMilliseconds(totalMilliseconds)
                    };
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An exception occured while querying a ODBC datasource.", ex);
            }
        }

        #endregion QueryTableAsync
        #region ExecuteCommandAsync

        /// <summary>
        /// Runs a non-query command with the same parameter loading, impersonation, timing and
        /// cleanup as the query methods. The affected-row count from ExecuteNonQueryAsync is not
        /// kept; only the duration is returned.
        /// </summary>
        public async Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            var totalMilliseconds = default(int);
            try
            {
                var stopwatch = new Stopwatch();
                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var queryHelper = innerLifetimeScope.Resolve<QueryHelper>();
                    Impersonation impersonationContext = null;
                    OdbcConnection probeConnection = null;
                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var parameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            var parameterValue = instanceService.GetInstanceParameterValue(parameter);
                            parameters.Add(parameter.Name, parameterValue);
                        }
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = queryHelper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OdbcConnection(connectionstring);

                        // As with the queries, the command text runs without parameter
                        // substitution.
                        var probeCommand = new OdbcCommand(command, probeConnection);
                        probeCommand.CommandTimeout = timeout;

                        stopwatch.Start();
                        await probeConnection.OpenAsync();
                        // The cancellation token is passed only to this call; OpenAsync is called
                        // without it.
                        await probeCommand.ExecuteNonQueryAsync(cancellationToken);
                        stopwatch.Stop();
                    }
                    catch (Exception ex)
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        // The message and the Query property carry the command text.
                        throw new QueryException($"An exception occured while executing the command '{command}' on the datasource {datasource.DatasourceId}!", ex) { Duration = totalMilliseconds, Query = command };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning) { stopwatch.Stop(); }
                        totalMilliseconds = (int)stopwatch.ElapsedMilliseconds;
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                        {
                            probeConnection.Close();
                        }
                        probeConnection?.Dispose();
                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }
                    return new CommandResult()
                    {
                        Duration = TimeSpan.FromMilliseconds(totalMilliseconds)
                    };
                }
            }
            catch (Exception ex)
            {
                // Wraps every failure, including the QueryException above, in a plain Exception.
                throw new Exception("An exception occured while executing a command on an ODBC datasource.", ex);
            }
        }

        #endregion ExecuteCommandAsync
    }
}
