using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("AlertTriggers", Schema = "dbo")]
    public class AlertTrigger
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int AlertTriggerId { get; set; }

        /// <summary>
        /// Foreign Key, who's this trigger for.
        /// </summary>
        public int AlertId { get; set; }
        /// <summary>
        /// Navigation property for the parent alert.
        /// </summary>
        public Alert Alert { get; set; }

        /// <summary>
        /// Is this trigger based on a template (FALSE), or does it contain customized data (TRUE)?
        /// </summary>
        public bool IsCustomized { get; set; }

        public string Script { get; set; }
        [Required]
        public string Graph { get; set; }

        [MaxLength(500)]
        public string Tests { get; set; }
        [MaxLength(500)]
        public string Suites { get; set; }

        #endregion
    }
}
