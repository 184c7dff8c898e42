/*
 * Message base carrying only an integer SuiteId on top of MessageBase.
 */
using VELVERO.BrameLia.Common.Messaging;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteMessage : MessageBase
	{
		public int SuiteId { get; set; }
	}
}
