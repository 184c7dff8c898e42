namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// Attempt numbers of an alert action with a special meaning.
    /// </summary>
    public static class AlertActionStates
    {
        /// <summary>
        /// The action was given up and won't be attempted again.
        /// </summary>
        public const int PermanentlyFailed = -1;
    }
}
