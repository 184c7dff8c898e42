/*
 * Scheduling message that also lists changed property names, null unless set.
 */
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class SuiteSchedulingChanged : SuiteSchedulingMessage
	{
		public List<string> ChangedProperties { get; set; }
	}
}
