/*
 * Runs connectivity tests, probes, scalar, list and table queries, and non-query commands against
 * MSSQL-dialect OLE DB datasources, with each call opening and disposing its own OleDbConnection.
 * Services are resolved from the Autofac lifetime scope held by the class. Probes and connectivity
 * tests take their parameters from ExecutionOptions. The query and command methods open a child
 * scope and build parameters from the global instance parameters instead. In each method,
 * impersonation is entered before the connection string is built and the connection opened, and it
 * is disposed after the connection is closed, so the connection's whole lifetime falls inside it.
 * Failures are wrapped in TakeProbeException for probes, and in QueryException and then a plain
 * Exception for the other methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Datasources.Odbc;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using JetBrains.Annotations;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MSSQL
{
    /// <summary>
    /// Represents the query-engine that is capabable of querying generic OLEDB datasources on the MSSQL-dialect. 
    /// </summary>
    /// <remarks>
    /// <para>
    /// A generic instance of this type should never be initialized directly. 
    /// Instead it should be resolved as an <see cref="IQueryEngine"/>-instance from the dependency-injection container.
    /// </para>
    /// <para>
    /// Either the generic instance (<see cref="IQueryEngine"/>) or the specific one 
    /// (<see cref="MssqlOledbQueryEngine"/>) may be resolved from the container.
    /// </para>
    /// </remarks>
    [PublicAPI]
    public class MssqlOledbQueryEngine : IQueryEngine
    {
        #region Internal Members

        /// <summary>
        /// Contains the current lifetimescope.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the scope; QueryHelper and the other services are resolved from it on each
        /// call, not at construction.
        /// </summary>
        public MssqlOledbQueryEngine(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        #endregion

        #region Publics

        /// <summary>
        /// Runs synchronously on the caller's thread and returns an already completed task. The
        /// result is whether the connection reports Open right after Open(). Any failure is wrapped
        /// in a plain Exception, including one from impersonation or parameter substitution. The
        /// connection is always closed again, so this only checks that a connection can be made.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            Impersonation impersonationContext = null;
            OleDbConnection conn = null;
            QueryHelper helper = lifetimeScope.Resolve<QueryHelper>();

            try
            {
                impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);
                string connectionstring = datasource.ConnectionStringProtected;
                // Parameters are substituted into the protected connection string before the
                // connection is created, because OleDbConnection takes the final string in its
                // constructor.
                connectionstring = helper.ApplyConnectionstringParameters(connectionstring, options.Parameters);
                conn = new OleDbConnection(connectionstring);
                conn.Open();
                // The state is read inside the try, so it is captured before the finally block
                // closes the connection.
                return Task.FromResult(conn.State == ConnectionState.Open);
            }
            catch (Exception exc)
            {
                throw new Exception("An exception occured while establishing the connection!", exc);
            }
            finally
            {
                // Close is only attempted on an open connection. Dispose runs whenever a
                // connection was created, and the impersonation context is disposed last, after
                // the connection it covered.
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();

                conn?.Dispose();
                impersonationContext?.Dispose();
            }
        }

        public bool CanTestConnectivity => true;

        /// <summary>
        /// Runs the probe on a task from Task.Factory.StartNew and always yields a
        /// TakeProbeTransientResult holding the extracted value, the measured duration and the
        /// final query text. Every failure reaches the caller as a TakeProbeException.
        /// </summary>
        public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNew<TakeProbeResult>(() =>
            {
                // These are resolved from the engine's own scope, not from a child scope as in the
                // query methods. A failure here happens before the outer try and is not wrapped in
                // TakeProbeException.
                QueryHelper helper = this.lifetimeScope.Resolve<QueryHelper>();
                var extractor = this.lifetimeScope.Resolve<DataReaderExtractor>();

                string query = null;

                try
                {
                    var stopwatch = new System.Diagnostics.Stopwatch();
                    int duration;
                    object probeValue = null;

                    // The query is assigned before the inner try so that both catch blocks can
                    // report the substituted text. If substitution itself throws, Query stays null
                    // in the resulting exception.
                    query = helper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;
                    try
                    {
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, options.Parameters);
                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, options.Parameters);
                        probeConnection = new OleDbConnection(connectionstring);
                        var cmd = new OleDbCommand(query, probeConnection);
                        // The timeout comes from the probe definition rather than a method
                        // argument; OleDbCommand interprets it in seconds.
                        cmd.CommandTimeout = dynamicProbe.QueryTimeout;
                        // The stopwatch covers opening the connection and executing the reader
                        // only. Extraction runs after it stops, so TotalDuration excludes the time
                        // spent reading rows.
                        stopwatch.Start();
                        probeConnection.Open();
                        var reader = cmd.ExecuteReader();
                        stopwatch.Stop();
                        // When no reader is returned, probeValue stays null and a successful
                        // result with a null value is returned.
                        if (reader != null)
                        {
                            // Dispatches on the probe's extraction mode to the matching
                            // DataReaderExtractor method. An unsupported mode throws here, and the
                            // catch below turns that into a TakeProbeException with a duration.
                            switch (dynamicProbe.Extraction)
                            {
                                case ProbeExtraction.FirstCell:
                                    probeValue = extractor.ExtractFirstCell(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.SpecificCell:
                                    probeValue = extractor.ExtractSpecificCell(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.SpecificCells:
                                    probeValue = extractor.ExtractSpecificCells(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.FirstRow:
                                    probeValue = extractor.ExtractFirstRow(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.SpecificColumns:
                                    probeValue = extractor.ExtractSpecificColumns(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.AllRows:
                                    probeValue = extractor.ExtractAllRows(reader, dynamicProbe);
                                    break;

                                case ProbeExtraction.Function:
                                    probeValue = extractor.ExtractFunction(reader, dynamicProbe);
                                    break;

                                default:
                                    throw new Exception($"The extraction-method '{dynamicProbe.Extraction}' is not available yet for OLEDB/TSQL datasources!");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // If Open or ExecuteReader threw, the stopwatch is still running, so it is
                        // stopped first to get the elapsed time up to the failure.
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        duration = (int)stopwatch.ElapsedMilliseconds;

                        // Attaches the elapsed milliseconds and the query to the exception, so
                        // callers get timing and text even when the probe fails.
                        throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", exc)
                        {
                            TotalDuration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        // This also runs on success, where it sets the duration used in the
                        // returned result. The stopwatch was already stopped, so the value equals
                        // the time for open plus execute.
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            // Clearing the local only matters within this block; the context has
                            // already been disposed.
                            impersonationContext = null;
                        }
                    }

                    // Built after the finally block, so the connection and impersonation context
                    // are already released when the caller receives the value.
                    return new TakeProbeTransientResult
                    {
                        TotalDuration = duration,
                        TransientProbeValue = probeValue,
                        Query = query
                    };

                }
                catch (TakeProbeException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    throw new TakeProbeException("An unhandled exception occured while taking the OLEDB-probe.", exc)
                    {
                        Query = query
                    };
                }
            });
        }

        /// <summary>
        /// Returns a single value from the first row, or default(TResult) when the query returns no
        /// rows. Parameters come from the global instance parameters, not from the caller. Failures
        /// are wrapped twice: first in QueryException with duration and query, then in a plain
        /// Exception by the outer catch.
        /// </summary>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                object valueObject = null;
                var stopwatch = new System.Diagnostics.Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var svcTest = innerLifetimeScope.Resolve<ITestService>();
                    var svcInstance = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        // The global instance parameters are copied into a dictionary by name. Two
                        // parameters with the same name make Dictionary.Add throw, and that
                        // surfaces as a QueryException.
                        foreach (var instanceParameter in await svcInstance.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = svcInstance.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OleDbConnection(connectionstring);
                        var cmd = new OleDbCommand(query, probeConnection);
                        cmd.CommandTimeout = timeout;
                        stopwatch.Start();
                        probeConnection.Open();
                        // SingleRow lets the provider return at most one row, because only the
                        // first row is read below.
                        var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                        stopwatch.Stop();

                        // If Read returns false because the result is empty, valueObject stays
                        // null.
                        if (reader != null && reader.Read())
                        {
                            valueObject = getValueFromTsqlResult(reader);
                        }
                    }
                    catch (Exception exc)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", exc)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection?.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // This is an unboxing cast, so the stored value must already be exactly
                    // TResult, or a nullable form of it. For example, a boxed int with TResult
                    // long throws InvalidCastException. That cast runs outside the inner try, so
                    // only the outer catch wraps it.
                    var result = valueObject == null ? default(TResult) : (TResult)valueObject;


                    // The duration spans opening and execution only; reading and converting the
                    // row happen after the stopwatch stops.
                    return new QueryResult<TResult>
                    {
                        Result = result,
                        QueryDuration = TimeSpan.FromMilliseconds((int)stopwatch.ElapsedMilliseconds)
                    };
                }
            }
            catch (Exception exc)
            {
                // This wraps every failure in the method, including the QueryException from the
                // inner catch, so callers see that as the inner exception.
                throw new Exception("An exception occured while querying an OLEDB datasource.", exc);
            }
        }

        /// <summary>
        /// A result with one column yields that column, whatever its name. With several columns,
        /// the column named PROBEVALUE is chosen, compared case-insensitively through ToUpper. For
        /// example, columns (Id, ProbeValue) give index 1. If no column matches, the result is
        /// null. If several match, the loop keeps the last one.
        /// </summary>
        private static object getValueFromTsqlResult(IDataReader reader)
        {
            object valueObject = null;

            if (reader.FieldCount == 1)
            {
                valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, 0);
            }
            else
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.GetName(i).ToUpper() != "PROBEVALUE") 
                        continue;
                    
                    valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, i);
                }
            }
            return valueObject;
        }

        /// <summary>
        /// Returns one value per row of the first result set, using the same column rule as
        /// QueryValueAsync. An empty result set gives a null list, not an empty list.
        /// </summary>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                IList<object> valueObject = null;
                var stopwatch = new System.Diagnostics.Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var svcTest = innerLifetimeScope.Resolve<ITestService>();
                    var svcInstance = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var instanceParameter in await svcInstance.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = svcInstance.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OleDbConnection(connectionstring);
                        var cmd = new OleDbCommand(query, probeConnection);
                        cmd.CommandTimeout = timeout;
                        stopwatch.Start();
                        probeConnection.Open();
                        // CommandBehavior.Default is used so that every row can be read, unlike
                        // the single-row value query.
                        var reader = await cmd.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);
                        stopwatch.Stop();

                        // This first Read positions the reader on row one. getListFromTsqlResult
                        // depends on that because it reads the current row before advancing.
                        if (reader != null && reader.Read())
                        {
                            valueObject = getListFromTsqlResult(reader);
                        }
                    }
                    catch (Exception exc)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", exc)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection?.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // Each element is unboxed to TResult, with nulls mapped to default(TResult).
                    // If valueObject is null, which is the no-row case, the null-conditional
                    // operator leaves Result null.
                    var result = valueObject?.Select(v => v == null ? default(TResult) : (TResult)v).ToList();

                    return new QueryResult<IList<TResult>>
                    {
                        Result = result,
                        QueryDuration = TimeSpan.FromMilliseconds((int)stopwatch.ElapsedMilliseconds)
                    };
                }
            }
            catch (Exception exc)
            {
                throw new Exception("An exception occured while querying an OLEDB datasource.", exc);
            }
        }

        /// <summary>
        /// Uses a do/while, so the caller must have already advanced the reader to a valid row.
        /// Each row adds exactly one entry: three rows give three entries. A row in a multi-column
        /// result without a PROBEVALUE column adds null.
        /// </summary>
        private static IList<object> getListFromTsqlResult(IDataReader reader)
        {
            var returnList = new List<object>();

            do
            {
                object valueObject = null;
                if (reader.FieldCount == 1)
                {
                    valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, 0);
                }
                else
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.GetName(i).ToUpper() != "PROBEVALUE") 
                            continue;
                        valueObject = OdbcQueryEngineCommons.GetTypedValue(reader, i);
                    }
                }

                returnList.Add(valueObject);
            }
            while (reader.Read());

            return returnList;
        }

        /// <summary>
        /// Fills a DataTable with the query result through an OleDbDataAdapter. When the query
        /// returns no rows, the table is returned empty. The same double wrapping of failures
        /// applies as in the other query methods.
        /// </summary>
        public async Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var dataTable = new DataTable();
                var stopwatch = new System.Diagnostics.Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var svcTest = innerLifetimeScope.Resolve<ITestService>();
                    var svcInstance = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var instanceParameter in await svcInstance.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = svcInstance.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OleDbConnection(connectionstring);
                        var cmd = new OleDbCommand(query, probeConnection);
                        cmd.CommandTimeout = timeout;
                        stopwatch.Start();
                        // The connection is opened before Fill. DbDataAdapter leaves an already
                        // open connection open, so the finally block is what closes it.
                        await probeConnection.OpenAsync();
                        var adapter = new OleDbDataAdapter(cmd);
                        // Unlike the reader-based methods, the stopwatch here also covers fetching
                        // all rows into the table.
                        adapter.Fill(dataTable);
                        stopwatch.Stop();
                    }
                    catch (Exception exc)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", exc)
                        {
                            Duration = duration,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection?.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // The DataTable was created before the inner try, so only a fully successful
                    // Fill reaches this return; a failed Fill throws instead.
                    return new QueryResult<DataTable>
                    {
                        Result = dataTable,
                        QueryDuration = TimeSpan.FromMilliseconds((int)stopwatch.ElapsedMilliseconds)
                    };
                }
            }
            catch (Exception exc)
            {
                throw new Exception("An exception occured while querying a OLEDB datasource.", exc);
            }
        }

        /// <summary>
        /// Runs a statement through ExecuteNonQueryAsync, using the same parameter, impersonation
        /// and cleanup steps as the query methods. The affected-row count is not kept, so the
        /// result carries only the elapsed time.
        /// </summary>
        public async Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var stopwatch = new System.Diagnostics.Stopwatch();

                using (var innerLifetimeScope = lifetimeScope.BeginLifetimeScope())
                {
                    var svcTest = innerLifetimeScope.Resolve<ITestService>();
                    var svcInstance = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    OleDbConnection probeConnection = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();
                        foreach (var instanceParameter in await svcInstance.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = svcInstance.GetInstanceParameterValue(instanceParameter);
                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);
                        probeConnection = new OleDbConnection(connectionstring);
                        var cmd = new OleDbCommand(command, probeConnection);
                        cmd.CommandTimeout = timeout;
                        stopwatch.Start();
                        await probeConnection.OpenAsync();
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                        stopwatch.Stop();
                    }
                    catch (Exception exc)
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        // The command text is placed in the Query property, so QueryException
                        // reports commands and queries the same way.
                        throw new QueryException($"An exception occured while executing the command '{command}' on the datasource {datasource.DatasourceId}!", exc)
                        {
                            Duration = duration,
                            Query = command
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();
                        int duration = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection?.State == ConnectionState.Open)
                            probeConnection.Close();

                        probeConnection?.Dispose();

                        if (impersonationContext != null)
                        {
                            impersonationContext.Dispose();
                            impersonationContext = null;
                        }
                    }

                    // The duration covers opening the connection and executing the command.
                    return new CommandResult
                    {
                        Duration = TimeSpan.FromMilliseconds((int)stopwatch.ElapsedMilliseconds)
                    };
                }
            }
            catch (Exception exc)
            {
                throw new Exception("An exception occured while executing a command on an OLEDB datasource.", exc);
            }
        }

        #endregion
    }
}
