/*
 * Runs connectivity checks and probe queries against OLE DB datasources. Each call resolves its
 * helpers from the injected Autofac lifetime scope and substitutes execution parameters into the
 * protected connection string, and for probes into the query as well. It then opens a fresh
 * connection and closes and disposes it before returning. Probes run on a started task that times
 * connection opening and query execution. The cancellation token can cancel the running command,
 * the reader goes to an extractor picked by the probe's extraction mode, and failures are reported
 * as TakeProbeException carrying the query and elapsed time.
 */
using Autofac;
using VELVERO.BrameLia.Common.Security;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Security;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using System;
using System.Data;
using System.Data.OleDb;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MSSQL
{
    public partial class MssqlOledbQueryEngineV3 : IQueryEngine
    {
        /// <summary>
        /// Scope from which QueryHelper and DataReaderExtractor are resolved on every call instead
        /// of being held as fields.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        public MssqlOledbQueryEngineV3(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        #region [ Public Methods ]

        #region [ QueryEngine Interface Implementation ]

        /// <summary>
        /// Does its work synchronously and wraps the outcome in a completed task, so a connection
        /// failure is thrown by the call itself, as a generic Exception with the original as its
        /// inner exception.
        /// </summary>
        public Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options)
        {
            Impersonation _impersonation = null;
            OleDbConnection connection = null;
            var queryHelper = lifetimeScope.Resolve<QueryHelper>();
            
            try
            {
                // Impersonation begins before the connection is built and opened, so the open
                // happens while the impersonated identity is active.
                _impersonation = ImpersonationHelper.Impersonate(datasource, options.Parameters);

                string connectionString = datasource.ConnectionStringProtected;

                connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, options.Parameters);

                connection = new OleDbConnection(connectionString);
                connection.Open();
                return Task.FromResult(connection.State == ConnectionState.Open);
            }
            catch (Exception exc)
            {
                throw new Exception("An exception occured while establishing the connection!", exc);
            }
            finally
            {
                // The connection is closed and disposed before the impersonation is released,
                // keeping teardown under the same identity as the open.
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                connection?.Dispose();

                _impersonation?.Dispose();
            }
        }

        public bool CanTestConnectivity => true;

        public Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Passing the cancellation token to StartNew also keeps the task from starting at all
            // if the token is already cancelled.
            return Task.Factory.StartNew<TakeProbeResult>(() =>
            {
                var queryHelper = lifetimeScope.Resolve<QueryHelper>();
                var extractor = lifetimeScope.Resolve<DataReaderExtractor>();

                string query = null;

                try
                {
                    var watch = new System.Diagnostics.Stopwatch();
                    int watchDuration;

                    object transientValue = null;

                    // Parameter substitution depends on the datasource's dialect, taken from its
                    // DialectId.
                    query = queryHelper.ApplyQueryParameters(dynamicProbe.Query, (DialectType)datasource.DialectId, options.Parameters);
                    string connectionString = datasource.ConnectionStringProtected;
                    connectionString = queryHelper.ApplyConnectionstringParameters(connectionString, options.Parameters);

                    var connection = new OleDbConnection(connectionString);
                    var command = new OleDbCommand(query, connection);
                    // The timeout comes from the probe definition, and the registration makes a
                    // cancelled token call Cancel on the executing command.
                    command.CommandTimeout = dynamicProbe.QueryTimeout;
                    var cancellationRegistration = cancellationToken.Register(() => command.Cancel());

                    try
                    {
                        // Timing covers only opening the connection and executing the reader; the
                        // watch stops before extraction, so extraction time is excluded from
                        // TotalDuration.
                        watch.Start();
                        connection.Open();
                        // Cancellation noticed after the open throws OperationCanceledException,
                        // which the catch below wraps into a TakeProbeException.
                        cancellationToken.ThrowIfCancellationRequested();

                        OleDbDataReader reader = command.ExecuteReader();
                        watch.Stop();

                        // A null reader skips extraction and leaves the transient value null in
                        // the result.
                        if (reader != null)
                        {
                            switch (dynamicProbe.Extraction)
                            {
                                case ProbeExtraction.FirstCell:
                                    transientValue = extractor.ExtractFirstCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCell:
                                    transientValue = extractor.ExtractSpecificCell(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.SpecificCells:
                                    transientValue = extractor.ExtractSpecificCells(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.FirstRow:
                                    transientValue = extractor.ExtractFirstRow(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.AllRows:
                                    transientValue = extractor.ExtractAllRows(reader, dynamicProbe);
                                    break;
                                case ProbeExtraction.Function:
                                    transientValue = extractor.ExtractFunction(reader, dynamicProbe);
                                    break;
                                default:
                                    throw new Exception($"The extraction-method '{dynamicProbe.Extraction}' is not available yet for OLEDB/TSQL datasources!");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // The watch may still be running when the open or the execute fails, so it
                        // is stopped before the elapsed time is captured for the exception.
                        if (watch.IsRunning)
                        {
                            watch.Stop();
                        }

                        watchDuration = (int)watch.ElapsedMilliseconds;
                        throw new TakeProbeException($"An exception occured while taking the probe {dynamicProbe.ProbeId}!", exc)
                        {
                            TotalDuration = watchDuration,
                            Query = query
                        };
                    }
                    finally
                    {
                        // Runs on success and failure alike: it fixes the duration reported in the
                        // result, unregisters the cancellation callback and releases the
                        // connection.
                        if (watch.IsRunning)
                        {
                            watch.Stop();
                        }

                        watchDuration = (int)watch.ElapsedMilliseconds;
                        cancellationRegistration.Dispose();

                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                        connection.Dispose();
                    }

                    return new TakeProbeTransientResult
                    {
                        TotalDuration = watchDuration,
                        TransientProbeValue = transientValue,
                        Query = query
                    };
                }
                catch (TakeProbeException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    // Failures outside the inner block, such as in parameter substitution or
                    // connection construction, land here, and Query is still null if substitution
                    // itself failed.
                    throw new TakeProbeException("An unhandled exception occured while taking the OLEDB-probe.", exc)
                    {
                        Query = query
                    };
                }
            }, cancellationToken);

        }
        #endregion

        #endregion
    }
}
