namespace VELVERO.BrameLia.Server.Engine.Workspaces
{
    /// <summary>
    /// Where a workspace keeps its rows: in memory for one use, or in a file (Workspace:Directory) that outlives it.
    /// </summary>
    public enum WorkspaceMode
    {
        Transient,
        Permanent
    }
}
