/*
 * Records one attempt of an alert action in dbo.AlertActionLogs. The status enum and the JSON
 * payload are not mapped themselves; the database sees them as text columns through StatusString
 * and PayloadString, which convert on every read or write.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("AlertActionLogs", Schema = "dbo")]
    public class AlertActionLog
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long AlertActionLogId { get; set; }
        [Required]
        public Guid AlertActionId { get; set; }
        [Required]
        public int AttemptNumber { get; set; }
        [Required]
        public DateTime CreatedAt { get; set; }
        [Required, MaxLength(200)]
        public string AlertHandlerType { get; set; }

        [JsonIgnore, NotMapped]
        public AlertActionLogStatus Status { get; set; }

        [JsonProperty("status"), Column("Status")]
        [Required, MaxLength(50)]
        public string StatusString
        {
            // Stores the enum member name in upper case, and the setter parses ignoring case, so
            // the stored text reads back to the same member.
            get => Status.ToString().ToUpper();
            // Enum.Parse throws on null or on a name that is no member, so bad column text fails
            // as soon as it is assigned.
            set => Status = (AlertActionLogStatus)Enum.Parse(typeof(AlertActionLogStatus), value, true);
        }

        [Required]
        [Column("Payload")]
        [JsonIgnore]
        public string PayloadString
        {
            get
            {
                // A null payload is written as an empty object because the column is Required;
                // null members are dropped and names camel-cased.
                return Payload != null ? JsonConvert.SerializeObject(Payload, Formatting.None, serializerSettings) : "{ }";
            }

            set
            {
                // Null or empty text yields an empty JObject; other text must be a JSON object or
                // JObject.Parse throws.
                if (!string.IsNullOrEmpty(value))
                {
                    Payload = JObject.Parse(value);
                }
                else
                {
                    Payload = new JObject();
                }
            }
        }
        JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        };

        [NotMapped, JsonIgnore]
        public JObject Payload { get; set; } = new JObject();

        #endregion
    }
}
