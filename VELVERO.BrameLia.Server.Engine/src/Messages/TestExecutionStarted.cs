/*
 * Empty TestExecutionMessage subclass; its data comes entirely from base classes.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestExecutionStarted : TestExecutionMessage
	{
	}
}
