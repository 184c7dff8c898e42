using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Represents a <see cref="Unit"/> which is linked to a <see cref="Probe"/> to
    /// give its value a meaning. The <see cref="Unit"/> contains a list of translations
    /// to be used for localization of user interface and API messages.
    /// </summary>
    [Table("Units", Schema = "dbo")]
    public class Unit
    {
        /// <summary>
        /// Unit id for distinguishing between units. Used by foreign keys.
        /// </summary>
        /// <value>The <see cref="Unit" /> unique identifier.</value>
        [Key]
        public short UnitId { get; set; }

        /// <summary>
        /// Value for dataset importer to map to a unit.
        /// </summary>
        /// <value>The code.</value>
        [Required]
        [MaxLength(50)]
        public string Code { get; set; }

        /// <summary>
        /// Optional value for dataset importer to create units in a certain group.
        /// </summary>
        /// <value>The group code.</value>
        [Required]
        [MaxLength(50)]
        public string GroupCode { get; set; }

        /// <summary>
        /// Gets or sets the sort order for list representation.
        /// </summary>
        /// <value>The sort order.</value>
        [Required]
        public int Sort { get; set; }

        /// <summary>
        /// Gets or sets the list of <see cref="UnitTranslation"/>.
        /// </summary>
        /// <value>The <see cref="UnitTranslation" />.</value>
        [Required]
        public virtual ICollection<UnitTranslation> Translations { get; set; }
    }
}
