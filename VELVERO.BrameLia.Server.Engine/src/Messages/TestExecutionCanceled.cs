/*
 * Empty TestExecutionMessage subclass; carries TestId, RunId and TestResultId only.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestExecutionCanceled : TestExecutionMessage
	{
	}
}
