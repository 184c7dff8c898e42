/*
 * Describes one column of a parameter list in dbo.ParameterListFields: its name, data type,
 * allowed values and position.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ParameterListFields", Schema = "dbo")]
    public class ParameterListField
    {
        [Key]
        public int ParameterListFieldId { get; set; }

        [Required]
        [JsonIgnore]
        public int ParameterListId { get; set; }

        [Required]
        [JsonIgnore]
        public ParameterList ParameterList { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [MaxLength(500)]
        public string Description { get; set; }

        [Required]
        [MaxLength(100)]
        public string DataType { get; set; }

        /// <summary>
        /// AllowedValues may be an empty string but not null.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string AllowedValues { get; set; }

        /// <summary>
        /// Sort sets the field's place; ParameterListItem uses it as the index into its DataJson
        /// array, so changing it changes which value the field reads.
        /// </summary>
        [Required]
        public int Sort { get; set; }
    }
}
