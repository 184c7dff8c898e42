/*
 * Records one change to an issue in dbo.IssueHistoryItems: who made it, when, which action and
 * field, and the new and old value spread over typed columns. Several rows can share one ItemGroup
 * Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("IssueHistoryItems", Schema = "dbo")]
    public class IssueHistoryItem
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long IssueHistoryItemId { get; set; }

        /// <summary>
        /// ItemGroup is not a key, so many history rows may carry the same value.
        /// </summary>
        [Required]
        public Guid ItemGroup { get; set; }

        [Required]
        public long IssueId { get; set; }

        [JsonIgnore]
        public Issue Issue { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; }

        [Required]
        public string CreatedByUserId { get; set; }
        public User CreatedByUser { get; set; }

        [Required]
        public string Action { get; set; }

        public string Field { get; set; }

        public string RelatedObjectType { get; set; }
        /// <summary>
        /// RelatedObjectType and RelatedObjectId together point at another object; both are
        /// optional.
        /// </summary>
        public long? RelatedObjectId { get; set; }

        /// <summary>
        /// A value goes into the column matching its type, with ValueFormatted holding a display
        /// form; the Old columns below mirror this set for the previous value.
        /// </summary>
        public bool? ValueBoolean { get; set; }
        public DateTime? ValueDateTime { get; set; }
        public decimal? ValueNumeric { get; set; }
        public string ValueString { get; set; }
        public string ValueFormatted { get; set; }

        public bool? OldValueBoolean { get; set; }
        public DateTime? OldValueDateTime { get; set; }
        public decimal? OldValueNumeric { get; set; }
        public string OldValueString { get; set; }
        public string OldValueFormatted { get; set; }
    }
}
