using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    public class EntityTranslationBase<TEntityKey, TEntity>
    {
        /// <summary>
        /// Foreign Key for the parent entity
        /// </summary>
        [Key, Column(Order = 0), ForeignKey("Entity")]
        public TEntityKey EntityKey { get; set; }

        /// <summary>
        /// Foreign Key for the language the entire data shall be translated to
        /// </summary>
        [Key, Column(Order = 1), ForeignKey("Language")]
        public int LanguageId { get; set; }

        /// <summary>
        /// Navigation property for the parent entity
        /// </summary>
        [Required]
        public virtual TEntity Entity { get; set; }

        /// <summary>
        /// Navigation property for the parent language
        /// </summary>
        [Required]
        public virtual Language Language { get; set; }
    }


}
