/*
 * Five alert events; AlertScriptGlobals allows Statistics, Successful, Failed and Outcome only
 * during ExecutionFinished.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public enum Events
    {
        ExecutionStarted,

        ExecutionFinished,

        Created,

        Modified,

        Deleted
    }
}
