/*
 * Adds a long RunId to SuiteMessage; start and finish messages derive from it.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteExecutionMessage : SuiteMessage
	{
		public long RunId { get; set; }
	}
}
