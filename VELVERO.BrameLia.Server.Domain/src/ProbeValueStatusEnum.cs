namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The status of a probe value; the values are the ids of the ProbeValueStatus rows.
    /// </summary>
    public enum ProbeValueStatusEnum
    {
        Success = 1,
        Exception = 2
    }
}
