/*
 * Declares a workspace's table operations: creating, copying and deleting tables, adding rows with
 * separate begin, end and cancel calls, and querying a table into a DataTable.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Workspaces.Metadata;

namespace VELVERO.BrameLia.Server.Engine.Workspaces
{
    /// <summary>
    /// A local database where query engines stage the rows they read before filtering and extracting probes.
    /// </summary>
    public interface IWorkspace
    {
        WorkspaceMode Mode { get; }

        Task<WorkspaceTable> CreateTableAsync(string name, List<WorkspaceTableColumn> columns);

        Task DeleteTableAsync(WorkspaceTable workspaceTable);

        Task BeginAddRows(WorkspaceTable workspaceTable);

        Task EndAddRows(WorkspaceTable workspaceTable);

        Task CancelAddRows(WorkspaceTable workspaceTable);

        Task AddRowAsync(WorkspaceTable workspaceTable, List<object> values);

        /// <summary>
        /// Results come back as a DataTable, with maxRows as an optional limit.
        /// </summary>
        Task<DataTable> QueryTableAsync(WorkspaceTable workspaceTable, string query, int? maxRows);

        /// <summary>
        /// Yields a new WorkspaceTable named targetTableName from the source table, filtered and
        /// optionally limited.
        /// </summary>
        Task<WorkspaceTable> CopyTableAsync(WorkspaceTable sourceWorkspaceTable, string targetTableName, string filterQuery, int? maxRows);
    }
}
