/*
 * Abstract message base that adds an integer AlertId to MessageBase.
 */
using VELVERO.BrameLia.Common.Messaging;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public abstract class AlertMessage : MessageBase
	{
		public int AlertId { get; set; }
	}
}
