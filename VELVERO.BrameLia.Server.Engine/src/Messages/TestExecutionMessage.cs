/*
 * Adds a RunId and an optional TestResultId to TestMessage's TestId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestExecutionMessage : TestMessage
	{
		public long RunId { get; set; }

		public long? TestResultId { get; set; }
	}
}
