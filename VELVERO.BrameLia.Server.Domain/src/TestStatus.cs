namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The life-cycle status of a test, stored as text in Tests.Status.
    /// </summary>
    public enum TestStatus
    {
        Development,
        Approved,
        Active
    }
}
