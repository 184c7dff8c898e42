/*
 * Maps the dbo.ProbeValueStatus lookup table, whose identity ids are the values of
 * ProbeValueStatusEnum (1 Success, 2 Exception), so the rows must keep exactly those ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ProbeValueStatus", Schema = "dbo")]
    public class ProbeValueStatus
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ProbeValueStatusId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// AllowEmptyStrings lets validation accept an empty Description while still rejecting
        /// null.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }
    }
}
