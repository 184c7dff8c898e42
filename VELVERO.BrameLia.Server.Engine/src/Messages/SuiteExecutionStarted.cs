/*
 * SuiteExecutionMessage subclass with no members of its own beyond RunId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteExecutionStarted : SuiteExecutionMessage
	{
	}
}
