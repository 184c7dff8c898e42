namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The instance whose parameters apply; the values are Instances ids.
    /// </summary>
    public enum InstanceParameterScope
    {
        Global = 1
    }
}
