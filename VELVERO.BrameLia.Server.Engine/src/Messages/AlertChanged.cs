/*
 * Empty subclass of AlertMessage; carries only the inherited AlertId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class AlertChanged : AlertMessage
	{
	}
}
