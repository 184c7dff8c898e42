/*
 * Stores one named parameter of an instance, keeping its value as JSON text and its type as a
 * ParameterType enum. The enum itself is neither mapped nor serialized; TypeString carries it to
 * the database column and the JSON "type" property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    public class InstanceParameter
    {
        [Key]
        public int InstanceParameterId { get; set; }

        [Required]
        public int InstanceId { get; set; }

        [Required]
        [JsonIgnore]
        public Instance Instance { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required]
        public string ValueJson { get; set; }

        [JsonIgnore]
        [NotMapped]
        public ParameterType Type { get; set; }

        [JsonProperty("type")]
        [Column("Type")]
        [Required]
        [MaxLength(100)]
        public string TypeString
        {
            // The getter upper-cases the enum name, so the column and the JSON property always
            // hold the name in capitals.
            get => Type.ToString().ToUpper();
            // Case is ignored when parsing, so the upper-case text read back maps to the same
            // member; an unknown name makes Enum.Parse throw.
            set => Type = (ParameterType)System.Enum.Parse(typeof(ParameterType), value, true);
        }

        [Required]
        public bool IsEncrypted { get; set; }
    }
}
