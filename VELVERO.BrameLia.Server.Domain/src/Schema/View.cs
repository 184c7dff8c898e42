/*
 * XML-serializable model of a view, with its catalog, schema, name and full name as attributes and
 * its columns as a wrapped element list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VELVERO.BrameLia.Server.Domain.Schema
{
    public class View
    {
        [XmlAttribute("catalog")]
        public string Catalog { get; set; }

        [XmlAttribute("schema")]
        public string Schema { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("fullname")]
        public string Fullname { get; set; }

        [XmlArray]
        public List<Column> Columns { get; set; }

        
    }
}
