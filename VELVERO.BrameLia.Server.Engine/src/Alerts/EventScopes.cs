namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// Specifies the scope of an alert event.
    /// </summary>
    public enum EventScopes
    {
        NA = 0,
        Suite = 1,
        TestInSuite = 2,
        TestStandalone = 3
    }
}
