using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class TestRuleResult.
    /// </summary>
    [Table("TestRuleResults", Schema = "dbo")]
    public class TestRuleResult
    {
        /// <summary>
        /// Gets or sets the test rule result unique identifier.
        /// </summary>
        /// <value>The test rule result unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public long TestRuleResultId { get; set; }

        /// <summary>
        /// Gets or sets the test result unique identifier.
        /// </summary>
        /// <value>The test result unique identifier.</value>
        public long TestResultId { get; set; }

        /// <summary>
        /// Gets or sets the test result.
        /// </summary>
        /// <value>The test result.</value>
        [JsonIgnore]
        public TestResult TestResult { get; set; }

        /// <summary>
        /// Gets or sets the test rule unique identifier.
        /// </summary>
        /// <value>The test rule unique identifier.</value>
        public int TestRuleId { get; set; }

        /// <summary>
        /// Gets or sets the test rule.
        /// </summary>
        /// <value>The test rule.</value>
        [JsonIgnore]
        public TestRule TestRule { get; set; }

        /// <summary>
        /// Gets or sets the defects.
        /// </summary>
        /// <value>The defects.</value>
        public ICollection<TestResultDefect> Defects { get; set; }

        /// <summary>
        /// Gets or sets the defect stats.
        /// </summary>
        /// <value>The defect stats.</value>
        public ICollection<TestResultDefectStats> DefectStats { get; set; }

        /// <summary>
        /// the number of processed databuckets evaluated with this test rule.
        /// </summary>
        /// <value>The processed.</value>
        [Required]
        public long Processed { get; set; }

        /// <summary>
        /// the number of failures, databuckets which failed consistency evaluation.
        /// </summary>
        /// <value>The failures.</value>
        [Required]
        public long Failures { get; set; }

        /// <summary>
        /// the number of databuckets which successfully evaluated by this test rule.
        /// </summary>
        /// <value>The succeeded.</value>
        [Required]
        public long Succeeded { get; set; }

        /// <summary>
        /// Gets or sets the rate of succeeded databuckets compared to the processed
        /// </summary>
        /// <value>The successrate.</value>
        [Required]
        public decimal Successrate { get; set; }

        /// <summary>
        /// Gets or sets the fault tolerance.
        /// </summary>
        /// <value>The fault tolerance.</value>
        public decimal FaultTolerance { get; set; }

        /// <summary>
        /// Gets or sets the fault tolerance <see cref="FaultToleranceType"/>.
        /// </summary>
        /// <value>The fault tolerance <see cref="FaultToleranceType" />.</value>
        public FaultToleranceType FaultToleranceType { get; set; }

        /// <summary>
        /// the status of test rule. It's Succeeded or failed
        /// </summary>
        /// <value>The status.</value>
        [Required]
        public TestRuleResultStatus Status { get; set; }

        /// <summary>
        /// the creation timestamp of this test rule
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }
    }
}
