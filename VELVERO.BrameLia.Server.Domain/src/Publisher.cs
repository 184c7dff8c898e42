/*
 * Maps the dbo.Publishers table: a publisher keyed by a Guid, with a required name of up to 100
 * characters and an optional URL and logo image string of up to 250 each.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Publishers", Schema = "dbo")]
    public class Publisher
    {
        [Key]
        public Guid PublisherId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [MaxLength(250)]
        public string Url { get; set; }

        [MaxLength(250)]
        public string LogoImage { get; set; }
    }
}
