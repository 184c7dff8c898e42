/*
 * XML-serializable model of a database catalog, with its name as an attribute and its tables and
 * views as wrapped element lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VELVERO.BrameLia.Server.Domain.Schema
{
    public class Catalog
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray]
        public List<Table> Tables { get; set; }

        [XmlArray]
        public List<View> Views { get; set; }

        
    }
}
