using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Methods", Schema = "dbo")]
    public class Method
    {
        /// <summary>
        /// The id of the method. Same as the id of the probe that uses the method.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid MethodId { get; set; }

        /// <summary>
        /// The unique name of the method.
        /// 
        /// In FlagApi, some methods begin with underscore. These are so called "framework methods". They are used to create
        /// other methods, but are not accessible via SQL interface. The flag api adds all these methods beginning with
        /// underscore to the SQL as unique name. But the SQL should not allow to use these methods.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string UniqueName { get; set; }

        /// <summary>
        /// The sort order defined in the specification file, e.g. [ColumnStatistics_1_2], the 1 is the sort
        /// </summary>
        [Required]
        public int Sort { get; set; }

        /// <summary>
        /// The method implementation.
        /// 
        /// This is the actual code that is executed when this method is called.
        /// </summary>
        [Required]
        [MaxLength(500)]
        public string Implementation { get; set; }

        /// <summary>
        /// Method names and descriptions for selected languages.
        /// </summary>
        [Required]
        public virtual ICollection<MethodTranslation> Translations { get; set; }
    }
}
