/*
 * AlertMessage subclass with no members of its own beyond AlertId.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class AlertCreated : AlertMessage
	{
	}
}
