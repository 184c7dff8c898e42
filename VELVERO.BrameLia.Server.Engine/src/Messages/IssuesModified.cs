/*
 * Subclass of IssuesMessage adding no members beyond the IssueIds list.
 */
namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class IssuesModified : IssuesMessage
	{
	}
}
