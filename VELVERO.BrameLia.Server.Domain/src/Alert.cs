/*
 * Maps one alert row in dbo.Alerts through data annotations, with an identity key, an optional
 * template id, and collections of the triggers and handlers that point back to it through their
 * own AlertId. Active and deleted states are plain flags, kept beside timestamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Alerts", Schema = "dbo")]
    public class Alert
    {
        #region Table

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int AlertId { get; set; }

        public int? AlertTemplateId { get; set; }

        [Required, MaxLength(100)]
        public string Name { get; set; }
        /// <summary>
        /// Empty text passes validation here, but null still fails the Required check.
        /// </summary>
        [Required(AllowEmptyStrings = true), MaxLength(500)]
        public string Description { get; set; }

        public ICollection<AlertTrigger> Triggers { get; set; }

        public ICollection<AlertHandler> Handlers { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime CreatedAt { get; set; }

        #endregion
    }
}
