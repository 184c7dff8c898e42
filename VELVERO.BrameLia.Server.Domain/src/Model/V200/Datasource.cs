/*
 * Export and import shape of a datasource in the V200 model: Newtonsoft checks presence through
 * the JsonProperty Required settings, the annotations restrict values, and FromDomainObject builds
 * an instance from the database entity.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class Datasource
    {
        [JsonProperty("Id", Required = Required.Always)]
        [Range(1, int.MaxValue)]
        public int Id { get; set; }

        [JsonProperty("GlobalId", Required = Required.AllowNull)]
        public string GlobalId { get; set; }

        [JsonProperty("Name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("Description", Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty("Type", Required = Required.Always)]
        [RegularExpression("^(OLEDB|TERADATA)$")]
        public string TypeString
        {
            get
            {
                // The pattern check allows only OLEDB or TERADATA; the value is written upper-case
                // and parsed ignoring case, as in the entity's TypeString.
                return Type.ToString().ToUpper();
            }
            set
            {
                Type = (DatasourceType)System.Enum.Parse(typeof(DatasourceType), value, true);
            }
        }

        [JsonIgnore]
        public DatasourceType Type { get; set; }

        [JsonProperty("ConnectionString", Required = Required.AllowNull)]
        public string ConnectionString { get; set; }

        [JsonProperty("DialectId", Required = Required.Always)]
        [RegularExpression("^(0|1|2|3|10|11|20|30|40|41|50|51)$")]
        public int DialectId { get; set; }

        [JsonProperty("ConfigurationXml", Required = Required.AllowNull)]
        public string ConfigurationXml { get; set; }
        /// <summary>
        /// Copies the plain ConnectionString column and the raw configuration XML text; a null
        /// description becomes "" because Description is Required.Always, which rejects null when
        /// the JSON is read back.
        /// </summary>
        public static Datasource FromDomainObject(Domain.Datasource domainObject)
        {
            return new Datasource
            {
                Id = domainObject.DatasourceId,
                Name = domainObject.Name,
                Description = domainObject.Description??"",
                Type = domainObject.Type,
                ConnectionString = domainObject.ConnectionString,
                DialectId = domainObject.DialectId,
                GlobalId = domainObject.GlobalId,
                ConfigurationXml = domainObject.ConfigurationXmlString
            };
        }
    }
}
