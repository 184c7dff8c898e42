namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The outcome of one test rule; the values are those of <see cref="TestResultStatusEnum"/>, which TestRulesMethod casts.
    /// </summary>
    public enum TestRuleResultStatus
    {
        Success = 2,
        Failed = 3,
        Error = 4
    }
}
