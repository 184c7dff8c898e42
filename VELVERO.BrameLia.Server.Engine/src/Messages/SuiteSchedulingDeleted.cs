/*
 * SuiteSchedulingMessage subclass adding no members beyond the inherited ids.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteSchedulingDeleted : SuiteSchedulingMessage
	{
	}
}
