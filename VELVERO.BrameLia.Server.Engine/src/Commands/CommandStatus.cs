namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// CommandStatus enumeration
    /// </summary>
    public enum CommandStatus
    {
        /// <summary>
        /// Command is new.
        /// </summary>
        New = 0,

        /// <summary>
        /// Command is queued.
        /// </summary>
        Queued = 1,

        /// <summary>
        /// Command is running.
        /// </summary>
        Running = 2,

        /// <summary>
        /// Command is halted.
        /// </summary>
        Halted = 3,

        /// <summary>
        /// Command has been executed successfully.
        /// </summary>
        Succeeded = 4,

        /// <summary>
        /// Command has been executed but failed.
        /// </summary>
        Failed = 5,

        /// <summary>
        /// Command has been canceled.
        /// </summary>   
        Canceled = 6
    }
}
