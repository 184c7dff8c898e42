/*
 * Maps an issue row in dbo.Issues with its status, priority, owner, assignee, creator and deletion
 * data, plus links to test results and a history log. The constructor starts both collections as
 * empty sets, so a new issue can take children without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Issues", Schema = "dbo")]
    public class Issue
    {
        public Issue()
        {
            this.TestResults = new HashSet<IssueTestResult>();
            this.HistoryItems = new HashSet<IssueHistoryItem>();
        }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long IssueId { get; set; }

        /// <summary>
        /// Timestamp makes RowVersion a concurrency token, so EF Core refuses an update when the
        /// row has changed since it was read.
        /// </summary>
        [Timestamp]
        public byte[] RowVersion { get; set; }

        [Required]
        [MaxLength(200)]
        public string Identifier { get; set; }

        /// <summary>
        /// Title and Description may be empty strings but not null.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(200)]
        public string Title { get; set; }

        [Required(AllowEmptyStrings = true)]
        public string Description { get; set; }

        [Required]
        public IssueStatus Status { get; set; }

        [Required]
        public IssuePriority Priority { get; set; }

        // Owned By
        public string OwnedByUserId { get; set; }
        /// <summary>
        /// Each user link pairs a string foreign key with a User navigation; OwnedBy, AssignedTo,
        /// CreatedBy and DeletedBy all carry no Required attribute.
        /// </summary>
        public User OwnedByUser { get; set; }

        // Assigned To
        public string AssignedToUserId { get; set; }
        public User AssignedToUser { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; }

        public string CreatedByUserId { get; set; }
        public User CreatedByUser { get; set; }

        /// <summary>
        /// DeletedAt and DeletedByUserId are nullable, unlike CreatedAt, so an issue can exist with
        /// no deletion recorded.
        /// </summary>
        public DateTime? DeletedAt { get; set; }

        public string DeletedByUserId { get; set; }
        public User DeletedByUser { get; set; }

        public ICollection<IssueTestResult> TestResults { get; set; }
        public ICollection<IssueHistoryItem> HistoryItems { get; set; }
    }
}
