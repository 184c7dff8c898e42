namespace VELVERO.BrameLia.Common.Security
{
    /// <summary>
    /// The kinds of Windows logon (LOGON32_LOGON_*).
    /// </summary>
    public enum LogonType
    {
        NewCredentials = 9
    }
}
