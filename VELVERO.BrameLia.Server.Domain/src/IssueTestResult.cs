/*
 * Links an issue to a test result in dbo.IssueTestResults, optionally naming one defect of that
 * result, with the time the link was made.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("IssueTestResults", Schema = "dbo")]
    public class IssueTestResult
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long IssueTestResultId { get; set; }

        [Required]
        public long IssueId { get; set; }

        /// <summary>
        /// Navigations are kept out of JSON so that serializing a link does not walk back into the
        /// issue or result.
        /// </summary>
        [JsonIgnore]
        public Issue Issue { get; set; }

        [Required]
        public long TestResultId { get; set; }

        [JsonIgnore]
        public TestResult TestResult { get; set; }

        /// <summary>
        /// TestResultDefectId is nullable, so a link can exist without a defect.
        /// </summary>
        public long? TestResultDefectId { get; set; }

        [JsonIgnore]
        public TestResultDefect TestResultDefect { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; }
    }
}
