/*
 * Adds nothing to AlertMessage; the inherited AlertId is its only data.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class AlertDeleted : AlertMessage
	{
	}
}
