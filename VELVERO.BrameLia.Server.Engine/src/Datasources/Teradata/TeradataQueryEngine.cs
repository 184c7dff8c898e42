/*
 * Runs probes, single-value, list and table queries, non-query commands and a connectivity test
 * against Teradata through the Teradata provider. Every operation takes the same path: impersonate
 * for the datasource, apply parameters to its connection string with QueryHelper, open a
 * TdConnection, run the command inside a TdTransaction, commit, then close and dispose everything
 * in a finally block. Probes and the connectivity test take parameters from the caller's
 * ExecutionOptions. The Query and Execute methods instead build them from global instance
 * parameters resolved in a child lifetime scope created for each call. Single values and lists are
 * read through getTypedValue, which maps a cell to a CLR value by the field type the provider
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
using Teradata.Client.Provider;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Teradata
{
    /// <summary>
    /// Implements IQueryEngine for Teradata datasources; its only field is the injected scope, so
    /// concurrent calls share nothing else held by this instance.
    /// </summary>
    public class TeradataQueryEngine : IQueryEngine
    {
        /// <summary>
        /// Autofac scope. TakeProbeAsync and TestConnectivityAsync resolve their helpers from it
        /// directly, while the Query and Execute methods begin a child scope for each call and
        /// dispose it.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        /// <summary>
        /// Only stores the scope; nothing is resolved at construction, so resolution failures
        /// surface on the first call instead.
        /// </summary>
        public TeradataQueryEngine(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        ///     Establish a simple test whether the logical datasource is operational or not.
        /// </summary>
        /// <param name="datasource"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public Task<bool> TestConnectivityAsync(Domain.Datasource datasource, ExecutionOptions options)
        {
            // Both start null so the finally block can tell how far setup got and release only
            // what was actually created.
            Impersonation impersonation = null;
            TdConnection connection = null;

            // Resolved before the try, so a resolution failure escapes unwrapped instead of
            // becoming the connectivity exception below.
            var helper = this.lifetimeScope.Resolve<QueryHelper>();

            try
            {
                // Impersonation is entered before the connection exists and disposed last in
                // finally, so the connection is opened, closed and disposed while it is active.
                impersonation = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                // The caller's option parameters are applied to the datasource's connection string
                // by QueryHelper, and the returned string is what the connection uses.
                var connectionstring = datasource.ConnectionStringProtected;
                connectionstring = helper.ApplyConnectionstringParameters(connectionstring, options.Parameters);

                connection = new TdConnection(connectionstring);
                connection.Open();

                // The work is synchronous, so the returned Task is already completed. The result
                // is true only if the provider reports Open right after Open(); a failing Open
                // throws instead of yielding false.
                return Task.FromResult(connection.State == ConnectionState.Open);
            }
            catch (Exception e)
            {
                // Every failure inside the try, including impersonation and parameter errors,
                // reaches the caller as a plain Exception whose inner exception is the cause.
                throw new Exception("An exception occured while establishing the connection!", e);
            }
            finally
            {
                // Close is skipped for a connection that never opened, but Dispose still runs for
                // any connection that was constructed.
                if(connection != null && connection.State == ConnectionState.Open)
                    connection.Close();

                connection?.Dispose();
                impersonation?.Dispose();
            }
        }

        /// <summary>
        /// Get a flag indicating whether the engine will test the connectivity.
        /// </summary>
        public bool CanTestConnectivity => true;

        /// <summary>
        ///     Take a probe on a Teradata datasource.
        /// </summary>
        /// <param name="datasource">The datasource object that the query is executed on.</param>
        /// <param name="probe">The probe object that similar queries will be performed from.</param>
        /// <param name="dynamicProbe">The dynamic probe object that stands for the dynamic query.</param>
        /// <param name="options">The execution options.</param>
        /// <param name="workspace">The workspace that the datayard resides on.</param>
        /// <param name="mode">A value indicating whether a transient or permanent probe will be taken.</param>
        /// <param name="permanentStorageUri">The optional uri that indicates how and where to store a transient probe permanently.</param>
        /// <param name="maxRows">The optional max rows to extract.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace,
            TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {

            // The synchronous provider calls run inside a task started by Task.Factory.StartNew.
            // The token given here only stops the task from starting if it is already cancelled;
            // cancellation during execution goes through the command registration below.
            return Task.Factory.StartNew<TakeProbeResult>(() =>
            {
                var helper = this.lifetimeScope.Resolve<QueryHelper>();
                var extractor = this.lifetimeScope.Resolve<DataReaderExtractor>();

                // Declared outside the try so both catch blocks can attach the parameter-applied
                // query text; it is still null if applying the parameters failed.
                string commandText = null;

                try
                {
                    var stopwatch = new Stopwatch();

                    // Assigned in both catch and finally; on success, the value set in finally is
                    // the one the returned result reports.
                    int totalDurationMs;

                    // Stays null when the reader is null, so the transient result then carries a
                    // null probe value.
                    object value = null;

                    // Apply any parameters to the query itself.
                    commandText = helper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);

                    Impersonation impersonation = null;
                    TdConnection connection = null;
                    TdTransaction transaction = null;
                    // A default registration can be disposed with no effect, so finally can
                    // dispose it even when setup failed before Register ran.
                    CancellationTokenRegistration registration = default(CancellationTokenRegistration);

                    try
                    {
                        // Impersonation uses the same option parameters that are applied to the
                        // connection string below.
                        impersonation = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, options.Parameters);

                        connection = new TdConnection(connectionstring);

                        var command = new TdCommand(commandText, connection);
                        // The probe supplies its own timeout here, whereas the Query and Execute
                        // methods take a timeout argument that defaults to 3600.
                        command.CommandTimeout = dynamicProbe.QueryTimeout;

                        // Timing starts before Open, so the reported duration covers connection
                        // setup, transaction start and execution up to the reader returning, but
                        // not extraction.
                        stopwatch.Start();

                        connection.Open();

                        // The query runs inside a transaction that is committed after extraction
                        // and rolled back in the catch if anything fails before the commit.
                        transaction = connection.BeginTransaction();
                        command.Transaction = transaction;

                        // If the token is cancelled while ExecuteReader runs, the callback calls
                        // command.Cancel. The registration is disposed in finally, so a
                        // cancellation after that no longer reaches the command.
                        registration = cancellationToken.Register(() => command.Cancel());
                        var reader = command.ExecuteReader();

                        // Stopped here on success; the catch and finally blocks only stop it if an
                        // exception left it running.
                        stopwatch.Stop();

                        // A null reader skips extraction but still commits, so the result carries
                        // a null value.
                        if (reader != null)
                        {
                            // The extraction type defines what cells to extract from the query result.
                            switch (dynamicProbe.Extraction)
                            {
                                // Each ProbeExtraction value maps to exactly one
                                // DataReaderExtractor method, which reads the cells chosen by the
                                // dynamic probe.
                                case ProbeExtraction.FirstCell:
                                    value = extractor.ExtractFirstCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCell:
                                    value = extractor.ExtractSpecificCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCells:
                                    value = extractor.ExtractSpecificCells(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.FirstRow:
                                    value = extractor.ExtractFirstRow(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificColumns:
                                    value = extractor.ExtractSpecificColumns(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.AllRows:
                                    value = extractor.ExtractAllRows(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.Function:
                                    value = extractor.ExtractFunction(reader, dynamicProbe);
                                    break;
                                // Any extraction value not covered above ends here, and the catch
                                // below wraps it in a TakeProbeException with the query text and
                                // elapsed time.
                                default:
                                    throw new Exception(
                                        $"The extraction-method '{dynamicProbe.Extraction}' is not available yet for Teradata datasources!");
                            }
                        }

                        // Committed only after extraction has finished reading from the reader.
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rollback transaction if exception occurs.
                        if (transaction != null && connection.State == ConnectionState.Open)
                            transaction.Rollback();

                        // If the failure happened before the reader returned, the stopwatch is
                        // still running; it is stopped so the duration attached to the exception
                        // is final.
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        totalDurationMs = (int)stopwatch.ElapsedMilliseconds;
                        // The exception records the elapsed time and the query text. The finally
                        // block still runs afterwards and releases all resources.
                        throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", e)
                        {
                            TotalDuration = totalDurationMs,
                            Query = commandText
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        // Worked example: if opening and executing took 120 ms, TotalDuration is
                        // 120 even when extraction took longer, because the clock stopped once
                        // ExecuteReader returned.
                        totalDurationMs = (int)stopwatch.ElapsedMilliseconds;

                        // Resources are released in the order registration, transaction,
                        // connection, impersonation, so the impersonation outlives every provider
                        // object.
                        if (connection != null && connection.State == ConnectionState.Open)
                            connection.Close();

                        registration.Dispose();
                        transaction?.Dispose();
                        connection?.Dispose();
                        impersonation?.Dispose();
                    }

                    // Built only after finally has closed the connection, so it carries only what
                    // extraction already placed in value, together with the final duration.
                    return new TakeProbeTransientResult()
                    {
                        TotalDuration = totalDurationMs,
                        TransientProbeValue = value,
                        Query = commandText
                    };
                }
                catch (TakeProbeException)
                {
                    // A TakeProbeException from the inner block passes through unchanged, so its
                    // duration and query text are kept.
                    throw;
                }
                catch (Exception e)
                {
                    // Anything else, such as a failure while applying query parameters before the
                    // inner try, is wrapped with the query text only, which may be null, and no
                    // duration.
                    throw new TakeProbeException("An unhandled exception occured while taking the Teradata-probe.", e) { Query = commandText };
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Execute a query resulting in a single value that is returned from the <see cref="IDataReader"/>.
        /// </summary>
        public async Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Assigned in both catch and finally inside the scope; the result is built with the
            // value set in finally.
            int durationMs;
            try
            {
                object valueObject = null;

                var stopwatch = new Stopwatch();

                // A child scope for this call alone, disposed after the result is built, so the
                // services resolved from it live only for this query.
                using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    TdConnection probeConnection = null;
                    TdTransaction tx = null;

                    try
                    {
                        // Parameters come from global-scope instance parameters, not from caller
                        // options. A duplicate parameter name makes Dictionary.Add throw, which
                        // surfaces as a QueryException that the outer catch then wraps.
                        var parameters = new Dictionary<string, object>();

                        foreach (var instanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = instanceService.GetInstanceParameterValue(instanceParameter);

                            parameters.Add(instanceParameter.Name, value);
                        }

                        // This dictionary drives both the impersonation and the connection-string
                        // parameters.
                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);

                        probeConnection = new TdConnection(connectionstring);

                        var command = new TdCommand(query, probeConnection) { CommandTimeout = timeout };

                        // Timing covers Open, BeginTransaction and execution, but not reading the
                        // row or the commit.
                        stopwatch.Start();

                        probeConnection.Open();

                        tx = probeConnection.BeginTransaction();
                        command.Transaction = tx;

                        // SingleRow tells the provider that only the first row is needed; the
                        // token is passed to the asynchronous execute call.
                        var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);

                        stopwatch.Stop();

                        // Read moves the reader to the first row; an empty result leaves
                        // valueObject null.
                        if (reader != null && reader.Read())
                            valueObject = getValueFromTERADATAresult(reader);

                        // The reader is closed before Commit, and the commit only happens on this
                        // success path.
                        reader?.Close();
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rollback transaction if exception occurs.
                        if (tx != null && probeConnection.State == ConnectionState.Open)
                            tx.Rollback();
                        // If the failure happened before execution returned, the clock is still
                        // running and is stopped so the attached duration is final.
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        // The outer catch rethrows this QueryException as the inner exception of a
                        // plain Exception, so callers see two levels of wrapping.
                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = durationMs,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        // Closed only if it was opened; the impersonation is disposed after the
                        // connection it was active for.
                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        tx?.Dispose();
                        probeConnection?.Dispose();
                        impersonationContext?.Dispose();
                    }

                    // This is an unboxing cast, so TResult must be the exact runtime type that
                    // getTypedValue produced, or a type that accepts null when the cell was NULL
                    // or no row came back. Example: an int field makes QueryValueAsync<long> throw
                    // InvalidCastException here, outside the inner try, and the outer catch wraps
                    // it.
                    var result = (TResult)valueObject;

                    return new QueryResult<TResult>() { Result = result, QueryDuration = TimeSpan.FromMilliseconds(durationMs) };
                }
            }
            catch (Exception e)
            {
                // Every failure, including a QueryException from inside, reaches the caller
                // wrapped in a plain Exception.
                throw new Exception("An exception occured while querying a TERADATA datasource.", e);
            }
        }

        /// <summary>
        /// Get a value from the TERADATA result.
        /// </summary>
        /// <param name="reader">The datareader.</param>
        /// <returns></returns>
        private static object getValueFromTERADATAresult(IDataReader reader)
        {
            // Returns null when there are several columns and none of them is named PROBEVALUE.
            object value = null;

            // A single-column result is taken whatever the column is called.
            if (reader.FieldCount == 1)
            {
                value = getTypedValue(reader, 0);
            }
            else
            {
                // The name match ignores case through ToUpper, and if several columns match, the
                // last one wins. Example: with columns ID and ProbeValue, the value of column 1 is
                // returned.
                for (var index = 0; index < reader.FieldCount; index++)
                {
                    if (reader.GetName(index).ToUpper() == "PROBEVALUE")
                        value = getTypedValue(reader, index);
                }
            }

            return value;
        }

        /// <summary>
        /// Handle type-specific dynamic return. 
        ///
        /// Because of limitations of GetValue()-Method and known datatype-issues with null-values
        /// the tmp-value has to be casted 1st, before it can be returned.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        private static object getTypedValue(IDataReader reader, int columnIndex)
        {
            // Checked first so that no typed getter is called on a NULL cell; callers receive null
            // for it.
            if (reader.IsDBNull(columnIndex))
                return null;

            // Dispatch is on the exact CLR type the provider reports, and each branch uses the
            // matching typed getter, so the boxed result has that type.
            var fieldType = reader.GetFieldType(columnIndex);

            if (fieldType == typeof(bool))
                return reader.GetBoolean(columnIndex);
            if (fieldType == typeof(float))
                return reader.GetFloat(columnIndex);
            if (fieldType == typeof(string))
                return reader.GetString(columnIndex);
            if (fieldType == typeof(short))
                return reader.GetInt16(columnIndex);
            if (fieldType == typeof(int))
                return reader.GetInt32(columnIndex);
            if (fieldType == typeof(long))
                return reader.GetInt64(columnIndex);
            if (fieldType == typeof(System.Decimal))
                return reader.GetDecimal(columnIndex);
            if (fieldType == typeof(double))
                return reader.GetDouble(columnIndex);
            if (fieldType == typeof(System.DateTime))
                return reader.GetDateTime(columnIndex);
            // Binary values are read in a loop because a single GetBytes call may return fewer
            // bytes than requested.
            if (fieldType == typeof(byte[]))
            {
                // Calling GetBytes with a null buffer returns the field's total length, which
                // sizes the array.
                long blobLength = reader.GetBytes(columnIndex, 0, null, 0, 0);
                byte[] data = new byte[blobLength];

                long readPos = 0;
                int iReadStartPos = 0;
                int iBufferLength = (int)blobLength;
                // Each pass requests the remaining bytes from the current offset into the same
                // position of the array. Example: for 10 bytes, if the first call returns 4, the
                // next call asks for 6 bytes starting at offset 4.
                while (readPos < blobLength)
                {
                    var read = reader.GetBytes(columnIndex, iReadStartPos, data, iReadStartPos, iBufferLength - iReadStartPos);
                    readPos = readPos + read;
                    iReadStartPos += (int)read;
                }

                return data;
            }
            else
            {
                // Every field type not listed above ends here; the exception propagates to the
                // calling query method, which wraps it.
                throw new NotSupportedException($"The type '{fieldType.FullName}' is not supported!");
            }
        }

        /// <summary>
        /// Execute a query resulting in a collection of values that are returned from the <see cref="IDataReader"/>.
        /// </summary>
        public async Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int durationMs;

            try
            {
                // Stays null when the query returns no rows, so the result then carries null
                // rather than an empty list.
                IList<object> valueObject = null;

                var stopwatch = new Stopwatch();

                using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    TdConnection probeConnection = null;
                    TdTransaction tx = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();

                        foreach (var instanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = instanceService.GetInstanceParameterValue(instanceParameter);

                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);

                        probeConnection = new TdConnection(connectionstring);

                        var command = new TdCommand(query, probeConnection) { CommandTimeout = timeout };

                        stopwatch.Start();

                        probeConnection.Open();

                        tx = probeConnection.BeginTransaction();
                        command.Transaction = tx;

                        // The default behavior lets the reader return every row, unlike the
                        // SingleRow execute used for single values.
                        var reader = await command.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);

                        stopwatch.Stop();

                        // This Read moves to the first row, and getListFromTERADATAresult
                        // continues from there with a do-while loop, so no row is skipped.
                        if (reader != null && reader.Read())
                            valueObject = getListFromTERADATAresult(reader);

                        reader?.Close();
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rollback transaction if exception occurs.
                        if (tx != null && probeConnection.State == ConnectionState.Open)
                            tx.Rollback();
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = durationMs,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        tx?.Dispose();
                        probeConnection?.Dispose();
                        impersonationContext?.Dispose();
                    }

                    // Each element is unboxed to TResult under the same exact-type rule as
                    // QueryValueAsync. A null element throws for a non-nullable value type, and
                    // the outer catch wraps any such failure.
                    IList<TResult> values = valueObject?.Cast<TResult>().ToList();

                    return new QueryResult<IList<TResult>>() { Result = values, QueryDuration = TimeSpan.FromMilliseconds(durationMs) };
                }
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while querying an TERADATA datasource.", e);
            }
        }

        /// <summary>
        /// Get a collection of values from the TERADATA result.
        /// </summary>
        /// <param name="reader">The datareader.</param>
        /// <returns></returns>
        private static IList<object> getListFromTERADATAresult(IDataReader reader)
        {
            // Expects the reader to be on a row already, and adds exactly one element per row:
            // null for a NULL cell or for a row with several columns and no PROBEVALUE column.
            var value = new List<object>();

            do
            {
                object tmp = null;

                if (reader.FieldCount == 1)
                {
                    tmp = getTypedValue(reader, 0);
                }
                else
                {
                    // Uses the same column choice as getValueFromTERADATAresult: the last column
                    // whose name is PROBEVALUE, ignoring case.
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        if (reader.GetName(index).ToUpper() == "PROBEVALUE")
                            tmp = getTypedValue(reader, index);
                    }
                }

                value.Add(tmp);

            } while (reader.Read());

            return value;
        }

        /// <summary>
        /// Execute a query resulting in a table that is returned from the <see cref="IDataReader"/>.
        /// </summary>
        public async Task<QueryResult<System.Data.DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int durationMs;

            try
            {
                // Created outside the scope and returned after it; if filling fails, its partial
                // contents are dropped along with the exception.
                var result = new System.Data.DataTable();

                var stopwatch = new Stopwatch();

                using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    TdConnection probeConnection = null;
                    TdTransaction tx = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();

                        foreach (var instanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = instanceService.GetInstanceParameterValue(instanceParameter);

                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);

                        probeConnection = new TdConnection(connectionstring);

                        var command = new TdCommand(query, probeConnection) { CommandTimeout = timeout };

                        stopwatch.Start();

                        probeConnection.Open();

                        tx = probeConnection.BeginTransaction();
                        command.Transaction = tx;

                        // Fill reads every row of the result into the table and adds columns from
                        // the result schema as needed.
                        var adapter = new TdDataAdapter(command);
                        adapter.Fill(result);

                        tx.Commit();

                        // Stopped after Commit, so this duration includes filling the table and
                        // committing, unlike the value and list queries.
                        stopwatch.Stop();
                    }
                    catch (Exception e)
                    {
                        // Rollback transaction if exception occurs.
                        if (tx != null && probeConnection.State == ConnectionState.Open)
                            tx.Rollback();
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        throw new QueryException($"An exception occured while executing the query '{query}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = durationMs,
                            Query = query
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        tx?.Dispose();
                        probeConnection?.Dispose();
                        impersonationContext?.Dispose();
                    }
                }

                // Returned outside the child scope; durationMs holds the value set in finally.
                return new QueryResult<System.Data.DataTable>() { Result = result, QueryDuration = TimeSpan.FromMilliseconds(durationMs) };
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while querying a TERADATA datasource.", e);
            }
        }

        /// <summary>
        /// Execute a query with an empty result.
        /// </summary>
        public async Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            int durationMs;

            try
            {
                var stopwatch = new Stopwatch();

                using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
                {
                    var testService = innerLifetimeScope.Resolve<ITestService>();
                    var instanceService = innerLifetimeScope.Resolve<IInstanceService>();
                    var helper = innerLifetimeScope.Resolve<QueryHelper>();

                    Impersonation impersonationContext = null;
                    TdConnection probeConnection = null;
                    TdTransaction tx = null;

                    try
                    {
                        var parameters = new Dictionary<string, object>();

                        foreach (var instanceParameter in await instanceService.GetInstanceParametersAsync((int)InstanceParameterScope.Global))
                        {
                            object value = instanceService.GetInstanceParameterValue(instanceParameter);

                            parameters.Add(instanceParameter.Name, value);
                        }

                        impersonationContext = ImpersonationHelper.Impersonate(datasource, parameters);

                        var connectionstring = datasource.ConnectionStringProtected;
                        connectionstring = helper.ApplyConnectionstringParameters(connectionstring, parameters);

                        probeConnection = new TdConnection(connectionstring);

                        var commandObject = new TdCommand(command, probeConnection) { CommandTimeout = timeout };

                        stopwatch.Start();

                        probeConnection.Open();

                        tx = probeConnection.BeginTransaction();
                        commandObject.Transaction = tx;

                        // The affected-row count is discarded; only the elapsed time is reported.
                        await commandObject.ExecuteNonQueryAsync(cancellationToken);
                        tx.Commit();

                        // Stopped after Commit, so the reported duration includes the commit.
                        stopwatch.Stop();
                    }
                    catch (Exception e)
                    {
                        // Rollback transaction if exception occurs.
                        if (tx != null && probeConnection.State == ConnectionState.Open)
                            tx.Rollback();
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        // The command text appears both in the message and in the exception's
                        // Query property.
                        throw new QueryException($"An exception occured while executing the command '{command}' on the datasource {datasource.DatasourceId}!", e)
                        {
                            Duration = durationMs,
                            Query = command
                        };
                    }
                    finally
                    {
                        if (stopwatch.IsRunning)
                            stopwatch.Stop();

                        durationMs = (int)stopwatch.ElapsedMilliseconds;

                        if (probeConnection != null && probeConnection.State == ConnectionState.Open)
                            probeConnection.Close();

                        tx?.Dispose();
                        probeConnection?.Dispose();
                        impersonationContext?.Dispose();
                    }
                }

                // Duration is the only result; on failure, callers receive the QueryException
                // wrapped in a plain Exception by the catch below.
                return new CommandResult() { Duration = TimeSpan.FromMilliseconds(durationMs) };
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while executing a command on a TERADATA datasource.", e);
            }
        }
    }
}
