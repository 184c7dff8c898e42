/*
 * Empty SuiteExecutionMessage subclass; carries only the inherited SuiteId and RunId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteExecutionFinished : SuiteExecutionMessage
	{
	}
}
