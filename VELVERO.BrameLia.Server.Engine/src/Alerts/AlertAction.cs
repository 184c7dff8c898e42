using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    /// <summary>
    /// An alert-handler to run for a triggered alert, queued by the <see cref="AlertsEngine"/>.
    /// </summary>
    public class AlertAction
    {
        public Guid AlertActionId { get; set; }
        public int AlertId { get; set; }
        public int AlertHandlerId { get; set; }
        public int AlertTriggerId { get; set; }
        public EventContext EventContext { get; set; }
    }
}
