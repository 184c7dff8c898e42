using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Represents the <see cref="UnitTranslation"/> for singular and plural form of the <see cref="Unit"/>
    /// in a given <see cref="Language"/>. To translate other properties of the
    /// <see cref="Unit"/> create new translation child entities using the
    /// <see cref="EntityTranslationBase{TKey,TBaseEntity}"/> class as base class.
    /// </summary>
    [Table("UnitsTx", Schema = "dbo")]
    public class UnitTranslation : EntityTranslationBase<short, Unit>
    {
        /// <summary>
        /// Gets or sets the name for singular form of the translated <see cref="Unit"/>.
        /// </summary>
        /// <value>The name singular.</value>
        [Required]
        [MaxLength(100)]
        public string NameSingular { get; set; }

        /// <summary>
        /// Gets or sets the name for plural form of the translated <see cref="Unit"/>.
        /// </summary>
        /// <value>The name plural.</value>
        [Required]
        [MaxLength(100)]
        public string NamePlural { get; set; }
    }
}
