/*
 * Contract for one datasource's query engine: checking that a connection works, taking probes that
 * store their rows in a workspace or permanent storage, and running queries that return a single
 * value, a list or a table, or commands that return a CommandResult. Every query and command takes
 * the datasource and query text, an optional timeout and a cancellation token, so callers can stop
 * long-running work.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Workspaces;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IQueryEngine
    {
        Task<bool> TestConnectivityAsync(Datasource datasource, ExecutionOptions options);

        /// <summary>
        /// Read it before calling TestConnectivityAsync to know whether this engine supports
        /// connectivity checks.
        /// </summary>
        bool CanTestConnectivity { get; }

        /// <summary>
        /// Takes the probe.
        /// </summary>
        /// <param name="datasource"></param>
        /// <param name="probe">The probe.</param>
        /// <param name="dynamicProbe">The dynamic probe.</param>
        /// <param name="options"></param>
        /// <param name="workspace"></param>
        /// <param name="mode">The take mode.</param>
        /// <param name="permanentStorageUri">The permanent storage URI.</param>
        /// <param name="maxRows"></param>
        /// <returns>System.Threading.Tasks.Task&lt;TakeProbeResult&gt;.</returns>
        Task<TakeProbeResult> TakeProbeAsync(Datasource datasource, Probe probe, DynamicProbe dynamicProbe, ExecutionOptions options, IWorkspace workspace, TakeProbeMode mode = TakeProbeMode.Permanent, string permanentStorageUri = null, int? maxRows = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// timeout defaults to 3600 here and in the other query and command methods; the value
        /// comes back wrapped in a QueryResult.
        /// </summary>
        Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default);

        Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default);

        Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default);

        /// <summary>
        /// For statements run for their effect, reported in a CommandResult instead of a
        /// QueryResult.
        /// </summary>
        Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default);
    }
}
