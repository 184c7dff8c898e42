/*
 * Message base carrying only an integer TestId on top of MessageBase.
 */
using VELVERO.BrameLia.Common.Messaging;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class TestMessage : MessageBase
	{
		public int TestId { get; set; }
	}
}
