/*
 * Shared base for per-instance test notifications; it carries the same identifiers as the
 * test-level base plus a Sequence number for the instance.
 */
namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public abstract class TestInstanceExecutionNotification : Notification
    {
        
        public int TestId { get; set; }
        
        public string TestName { get; set; }

        public long RunId { get; set; }

        public RunTypeEnum RunType { get; set; }

        public string CommandId { get; set; }

        public int Sequence { get; set; }
        


    }
}
