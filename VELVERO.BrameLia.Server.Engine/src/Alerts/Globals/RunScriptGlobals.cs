/*
 * Exposes the run's id, start time and nullable finish time, read from the context's Run on each
 * access.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Globals
{
    public class RunScriptGlobals
    {
        private readonly EventContext eventContext;

        public RunScriptGlobals(EventContext eventContext)
        {
            this.eventContext = eventContext;
        }

        public long RunId => eventContext.Run.RunId;

        public DateTime StartedAt => eventContext.Run.StartedAt;

        public DateTime? FinishedAt => eventContext.Run.FinishedAt;
    }
}
