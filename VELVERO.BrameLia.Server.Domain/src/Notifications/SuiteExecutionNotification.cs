/*
 * Shared base for suite run notifications, holding the suite, run and command identifiers that
 * both suite builders in this code fill in.
 */
namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public abstract class SuiteExecutionNotification : Notification
    {
        public int SuiteId { get; set; }
        
        public string SuiteName { get; set; }

        public long RunId { get; set; }

        public RunTypeEnum RunType { get; set; }

        public string CommandId { get; set; }
    }
}
