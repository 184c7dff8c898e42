/*
 * Empty IssuesMessage subclass; its only data is the inherited IssueIds.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class IssuesDeleted : IssuesMessage
	{
	}
}
