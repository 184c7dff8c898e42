/*
 * Passes the context's run statistics through to scripts, read on each access; AlertScriptGlobals
 * hands it out only during ExecutionFinished.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class StatisticsScriptGlobals
    {
        private readonly EventContext eventContext;

        public StatisticsScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        /// <summary>
        /// The same value AlertScriptGlobals compares with exactly 100 for Successful, Failed and
        /// Outcome.
        /// </summary>
        public float SuccessRate => eventContext.Statistics.SuccessRate;
        public int ExecutedCount => eventContext.Statistics.ExecutedCount;
        public int SuccessfulCount => eventContext.Statistics.SuccessfulCount;
        public int FailedCount => eventContext.Statistics.FailedCount;
        public int ErrorCount => eventContext.Statistics.ErrorCount;
    }
}
