using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Workspaces.Metadata
{
    public class WorkspaceTable
    {
        /// <summary>
        /// Contains the name of the workspace-table.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Contains a list of all columns of the workspace-table.
        /// </summary>
        public List<WorkspaceTableColumn> Columns { get; set; }
        /// <summary>
        /// Contains the number of rowes of the workspace-table.
        /// </summary>
        public Int64 RowsCount { get; set; }
        /// <summary>
        /// Contains the timestamp when the workspace-table was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Contains the INSERT-sql-statement which can be executed on the native connection to the workspace.
        /// </summary>
        public string InsertSql { get; set; }
    }
}
