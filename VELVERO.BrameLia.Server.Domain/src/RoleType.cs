namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Whether a role is built into the system or defined by users.
    /// </summary>
    public enum RoleType
    {
        System = 0,
        Custom = 1
    }
}
