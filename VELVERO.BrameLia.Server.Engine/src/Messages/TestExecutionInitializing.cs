/*
 * Adds nothing to TestExecutionMessage; data is TestId, RunId and TestResultId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestExecutionInitializing : TestExecutionMessage
	{
	}
}
