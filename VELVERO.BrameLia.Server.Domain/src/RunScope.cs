/*
 * Maps the dbo.RunScopes lookup table, whose identity ids are the values of RunScopeEnum (1 Test,
 * 2 Suite), so the rows must carry exactly those ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("RunScopes", Schema = "dbo")]
    public class RunScope
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int RunScopeId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }
    }
}
