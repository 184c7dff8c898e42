/*
 * Stores a reusable script method in dbo.ScriptMethods with a required name and body, an optional
 * description and an optional imports text. IsDeleted and DeletedAt are stored but kept out of
 * JSON.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ScriptMethods", Schema = "dbo")]
    public class ScriptMethod
    {
        [Key]
        public int ScriptMethodId { get; set; }

        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [MaxLength(500)]
        public string Description { get; set; }

        public string Imports { get; set; }

        [Required]
        public string Body { get; set; }

        public DateTime CreatedAt { get; set; }

        [JsonIgnore]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public DateTime? DeletedAt { get; set; }
    }
}
