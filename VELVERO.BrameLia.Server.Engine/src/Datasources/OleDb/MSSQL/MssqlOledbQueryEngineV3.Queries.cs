/*
 * Implements the query-engine methods of MssqlOledbQueryEngineV3 by forwarding each call unchanged
 * to a new MssqlOledbQueryEngine built on the same lifetimeScope, so results and failures are
 * those of that engine.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Results;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.OleDb.MSSQL
{
    public partial class MssqlOledbQueryEngineV3
    {
        #region [ Public Methods ]

        #region [ QueryEngine Interface Implementation ]

        // the queries run as in MssqlOledbQueryEngine: instance parameters, impersonation, OLE DB connection
        public Task<QueryResult<TResult>> QueryValueAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A new engine is created for each call and not kept; the timeout, which defaults to
            // 3600 here, and the cancellation token are passed through as given.
            return new MssqlOledbQueryEngine(lifetimeScope).QueryValueAsync<TResult>(datasource, query, timeout, cancellationToken);
        }

        public Task<QueryResult<IList<TResult>>> QueryListAsync<TResult>(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same forwarding, for a list of TResult values.
            return new MssqlOledbQueryEngine(lifetimeScope).QueryListAsync<TResult>(datasource, query, timeout, cancellationToken);
        }

        public Task<QueryResult<DataTable>> QueryTableAsync(Datasource datasource, string query, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The rows come back as a DataTable built by the forwarded engine.
            return new MssqlOledbQueryEngine(lifetimeScope).QueryTableAsync(datasource, query, timeout, cancellationToken);
        }

        public Task<CommandResult> ExecuteCommandAsync(Datasource datasource, string command, int timeout = 3600, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Commands use the same forwarding and return a CommandResult rather than rows.
            return new MssqlOledbQueryEngine(lifetimeScope).ExecuteCommandAsync(datasource, command, timeout, cancellationToken);
        }

        #endregion

        #endregion
    }
}
