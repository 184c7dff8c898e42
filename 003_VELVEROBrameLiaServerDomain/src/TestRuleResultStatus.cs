namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The outcome of one test rule.
    /// </summary>
    public enum TestRuleResultStatus
    {
        Success = 0,
        Failed = 1,
        Error = 2
    }
}
