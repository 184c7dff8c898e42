namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// How a run was started; the values are the ids of the RunTypes rows.
    /// </summary>
    public enum RunTypeEnum
    {
        Manual = 1,
        Scheduled = 2
    }
}
