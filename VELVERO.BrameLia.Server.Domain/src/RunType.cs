/*
 * Maps the dbo.RunTypes lookup table, whose identity ids are the values of RunTypeEnum (1 Manual,
 * 2 Scheduled), so the rows must carry exactly those ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("RunTypes", Schema = "dbo")]
    public class RunType
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int RunTypeId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }
    }
}
