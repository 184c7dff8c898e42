/*
 * Abstract base adding a SuiteSchedulingId to SuiteMessage's SuiteId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public abstract class SuiteSchedulingMessage : SuiteMessage
	{
		public int SuiteSchedulingId { get; set; }
	}
}
