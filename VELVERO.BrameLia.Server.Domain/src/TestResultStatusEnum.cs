namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The status of a test result; the values are the ids of the TestResultStatus rows.
    /// </summary>
    public enum TestResultStatusEnum
    {
        Running = 1,
        Success = 2,
        Failed = 3,
        Error = 4,
        Exception = 5,
        Canceled = 6,
        NotEvaluated = 7,
        NotEnoughProbes = 8,
        DifferentDimensionality = 9,
        Indifferent = 10,
        Inconclusive = 11
    }
}
