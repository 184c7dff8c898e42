using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Name, description and help of a <see cref="Method"/> in a given <see cref="Language"/>.
    /// </summary>
    [Table("MethodsTx", Schema = "dbo")]
    public class MethodTranslation : EntityTranslationBase<Guid, Method>
    {
        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required]
        [MaxLength(2000)]
        public string Description { get; set; }

        [MaxLength(100)]
        public string Help { get; set; }

        [MaxLength(100)]
        public string Icon { get; set; }
    }
}
