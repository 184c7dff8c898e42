using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Name, description and help of a <see cref="Package"/> in a given <see cref="Language"/>.
    /// </summary>
    [Table("PackagesTx", Schema = "dbo")]
    public class PackageTranslation : EntityTranslationBase<int, Package>
    {
        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required]
        [MaxLength(2000)]
        public string Description { get; set; }

        [MaxLength(250)]
        public string HelpUrl { get; set; }

        public string Icon { get; set; }
    }
}
