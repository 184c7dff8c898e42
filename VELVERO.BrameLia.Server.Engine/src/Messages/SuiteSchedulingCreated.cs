/*
 * Empty SuiteSchedulingMessage subclass; carries SuiteId and SuiteSchedulingId only.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteSchedulingCreated : SuiteSchedulingMessage
	{
	}
}
