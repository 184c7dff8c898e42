/*
 * Maps dbo.SnippetCategories, the rows that Snippet.SnippetCategoryId points to, each with an
 * identity id and a required name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("SnippetCategories", Schema = "dbo")]
    public class SnippetCategory
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SnippetCategoryId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }
    }
}
