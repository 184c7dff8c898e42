namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The outcome of one attempt of an alert action, stored upper-case.
    /// </summary>
    public enum AlertActionLogStatus
    {
        Success,
        Fail,
        Error
    }
}
