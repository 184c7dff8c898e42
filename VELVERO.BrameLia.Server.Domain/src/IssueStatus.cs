namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The status of an issue.
    /// </summary>
    public enum IssueStatus
    {
        Open = 0,
        InProgress = 1,
        Resolved = 2,
        Closed = 3
    }
}
