namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    /// <summary>
    /// The product editions, from the lowest to the highest.
    /// </summary>
    public enum Edition
    {
        None,
        Lite,
        Launch,
        Scale,
        Corporate
    }
}
