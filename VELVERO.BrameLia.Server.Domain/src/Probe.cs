using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// A probe of a test; its Type tells whether the <see cref="DynamicProbe"/> or the <see cref="StaticProbe"/> with the same id holds its definition.
    /// </summary>
    [Table("Probes", Schema = "dbo")]
    public class Probe
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ProbeId { get; set; }

        [MaxLength(100)]
        public string GlobalId { get; set; }

        public int TestId { get; set; }

        [JsonIgnore]
        public Test Test { get; set; }

        /// <summary>
        /// "DYNAMIC" or "STATIC".
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Type { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }

        public int Number { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? DeletedAt { get; set; }

        public DateTime CreatedAt { get; set; }

        [JsonIgnore]
        public ICollection<ProbeValue> Values { get; set; }
    }
}
