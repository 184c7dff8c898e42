/*
 * Maps a language row in dbo.Languages with a code of at most 8 characters and a display name of
 * at most 100.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Languages", Schema = "dbo")]
    public class Language 
    {
        [Key]
        public int LanguageId { get; set; }

        [StringLength(8)]
        public string Code { get; set; }

        [MaxLength(100)]
        public string Name { get; set; }
    }
}
