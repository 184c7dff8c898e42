/*
 * Maps a dialect row in dbo.Dialects: a database-generated integer key and a required name of at
 * most 100 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Dialects", Schema = "dbo")]
    public class Dialect
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int DialectId { get; set; }

        [Required, MaxLength(100)]
        public string Name { get; set; }

        #endregion

    }
}
