/*
 * TestExecutionMessage subclass with no members beyond the inherited identifiers.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestExecutionFinished : TestExecutionMessage
	{
	}
}
