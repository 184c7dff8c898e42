/*
 * Message carrying a list of issue ids, null until a caller sets it.
 */
using VELVERO.BrameLia.Common.Messaging;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class IssuesMessage : MessageBase
	{
		public List<long> IssueIds { get; set; }
	}
}
