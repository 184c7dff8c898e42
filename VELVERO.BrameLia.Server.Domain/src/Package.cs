/*
 * Holds a package in dbo.Packages: a global id and version, its publisher, a category text,
 * translated texts and the package bytes. Only PublisherId reaches JSON; the Publisher navigation
 * is ignored there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Packages", Schema = "dbo")]
    public class Package 
    {
        [Key]
        public int PackageId { get; set; }

        [Required]
        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required]
        [MaxLength(25)]
        public string Version { get; set; }

        [Required]
        public Guid PublisherId { get; set; }

        [JsonIgnore]
        public Publisher Publisher { get; set; }

        [Required]
        [MaxLength(250)]
        public string Categories { get; set; }

        [Required]
        public virtual ICollection<PackageTranslation> Translations { get; set; }

        /// <summary>
        /// PackageData keeps the whole package as one binary column and is required.
        /// </summary>
        [Required]
        public byte[] PackageData { get; set; }
    }
}
