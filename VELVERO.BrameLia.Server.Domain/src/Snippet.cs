/*
 * Maps dbo.Snippets, a named piece of code text filed under one SnippetCategory and removed by
 * soft deletion through IsDeleted and DeletedAt.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Snippets", Schema = "dbo")]
    public class Snippet
    {
        [Key]
        public int SnippetId { get; set; }

        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Code { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// Description and Body carry no MaxLength, so validation puts no limit on their length.
        /// </summary>
        public string Description { get; set; }
        
        public string Body { get; set; }

        [Column("SnippetCategoryId")]
        public int SnippetCategoryId { get; set; }
        /// <summary>
        /// JsonIgnore on the category object and on both deletion fields means a serialized snippet
        /// carries only SnippetCategoryId and no deletion state.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("SnippetCategoryId")]
        public SnippetCategory SnippetCategory { get; set; }

        public DateTime CreatedAt { get; set; }

        [JsonIgnore]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public DateTime? DeletedAt { get; set; }
    }
}
