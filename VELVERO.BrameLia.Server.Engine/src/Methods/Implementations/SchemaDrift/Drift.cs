/*
 * One schema difference written as an XML element whose properties all serialize as attributes:
 * the kind of object and its name parts, the kind of change, and the previous and new values as
 * strings. getDrifts in SchemaDriftMethod fills it.
 */
using System.Xml.Serialization;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift
{
	public class Drift
	{
		[XmlAttribute("objectType")]
		public ObjectType ObjectType { get; set; }

		[XmlAttribute("fullname")]
		public string Fullname { get; set; }

		[XmlAttribute("catalog")]
		public string Catalog { get; set; }

		[XmlAttribute("schema")]
		public string Schema { get; set; }

		[XmlAttribute("table")]
		public string Table { get; set; }

		[XmlAttribute("view")]
		public string View { get; set; }

		[XmlAttribute("column")]
		public string Column { get; set; }

		[XmlAttribute("driftType")]
		public DriftType DriftType { get; set; }

		[XmlAttribute("previousValue")]
		public string PreviousValue { get; set; }

		[XmlAttribute("newValue")]
		public string NewValue { get; set; }
	}
}
