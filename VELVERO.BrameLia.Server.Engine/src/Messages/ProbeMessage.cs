/*
 * Message base with a probe's id and type, plus an optional datasource id and datasource type,
 * both nullable.
 */
using VELVERO.BrameLia.Common.Messaging;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Messages
{
	public class ProbeMessage : MessageBase
	{
		public int ProbeId { get; set; }
		public string ProbeType { get; set; }
		public int? DatasourceId { get; set; }
		public DatasourceType? DatasourceType { get; set; }
	}
}
