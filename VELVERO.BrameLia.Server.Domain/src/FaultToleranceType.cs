namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// How the fault tolerance of a test rule is measured.
    /// </summary>
    public enum FaultToleranceType
    {
        AbsoluteRows = 0,
        RelativePercentage = 1
    }
}
