using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	/// <summary>
	/// Is send when a probe has been taken. Also informs about non-taken probes.
	/// </summary>
	public class ProbeTaken : ProbeMessage
	{
		public long RunId { get; set; }

		public RunTypeEnum RunType { get; set; }
	}
}
