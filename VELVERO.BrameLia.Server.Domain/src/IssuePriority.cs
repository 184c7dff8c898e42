namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The priority of an issue.
    /// </summary>
    public enum IssuePriority
    {
        Lowest = 10,
        Low = 20,
        Medium = 30,
        High = 40,
        Highest = 50
    }
}
