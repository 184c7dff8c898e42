/*
 * XML-serializable description of one table or view column. Length, Precision and Scale are
 * nullable ints, which XmlSerializer cannot write as attributes. Each one therefore has a plain
 * int companion property with its own ShouldSerialize method.
 */
using System;
using System.Xml.Serialization;

namespace VELVERO.BrameLia.Server.Domain.Schema
{
    public class Column
    {
        public Column()
        {
           // Null means the matching attribute is left out until a value is set.
           Length = null; Scale = null; Precision = null; 
        }
        [XmlAttribute("name")]
        public string Name { get; set; }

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

        [XmlAttribute("ordinal")]
        public int Ordinal { get; set; }

        [XmlAttribute("nullable")]
        public bool Nullable { get; set; }

        [XmlIgnore]
        public int? Length { get; set; }

        /// <summary>
        /// XmlSerializer calls the method named ShouldSerialize plus the property name and skips
        /// the length attribute when it returns false. A null Length is therefore never read
        /// through LengthSerializable, whose getter would throw.
        /// </summary>
        public bool ShouldSerializeLengthSerializable()
        {
            return this.Length.HasValue;
        }

        /// <summary>
        /// Reading XML sets Length through this setter, so length="50" gives Length 50 and a
        /// missing attribute leaves it null.
        /// </summary>
        [XmlAttribute("length")]
        public int LengthSerializable { get { return this.Length.Value; } set { this.Length = value; } }

        [XmlIgnore]
        public int? Precision { get; set; }

        public bool ShouldSerializePrecisionSerializable()
        {
            return this.Precision.HasValue;
        }

        [XmlAttribute("precision")]
        public int PrecisionSerializable { get { return this.Precision.Value; } set { this.Precision = value; } }

        [XmlIgnore]
        public int? Scale { get; set; }

        public bool ShouldSerializeScaleSerializable()
        {
            return this.Scale.HasValue;
        }

        [XmlAttribute("scale")]
        public int ScaleSerializable { get { return this.Scale.Value; } set { this.Scale = value; } }

        [XmlAttribute("datatype")]
        public string DataType { get; set; }
    }
}
