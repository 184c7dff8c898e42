/*
 * IssuesMessage subclass with no members; carries only the inherited IssueIds.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class IssuesCreated : IssuesMessage
	{
	}
}
