/*
 * XML root for a schema snapshot: the catalog plus the drifts found against the previous run, a
 * list that starts empty.
 */
using VELVERO.BrameLia.Server.Domain.Schema;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift
{
	[XmlRoot(Namespace = "http://schema.vendor.example/big/eval/schemadrift")]
	public class SchemaInfo
	{
		public SchemaInfo()
		{
			Drifts = new List<Drift>();
		}

		[XmlElement]
		public Catalog Catalog { get; set; }

		[XmlArray]
		public List<Drift> Drifts { get; set; }
	}
}
