using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class TestRule.
    /// </summary>
    [Table("TestRules", Schema = "dbo")]
    public class TestRule
    {
        /// <summary>
        /// Gets or sets the test rule unique identifier.
        /// </summary>
        /// <value>The test rule unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public int TestRuleId { get; set; }

        /// <summary>
        /// Gets or sets the global unique identifier.
        /// </summary>
        /// <value>The global unique identifier.</value>
        [MaxLength(100)]
        public string GlobalId { get; set; }

        /// <summary>
        /// Gets or sets the test unique identifier.
        /// </summary>
        /// <value>The test unique identifier.</value>
        public int TestId { get; set; }

        /// <summary>
        /// Gets or sets the test.
        /// </summary>
        /// <value>The test.</value>
        [JsonIgnore]
        public Test Test { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [Required( AllowEmptyStrings = true )]
        [MaxLength( 100 )]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(2000)]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value><c>true</c> if this instance is active; otherwise, <c>false</c>.</value>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the imports.
        /// </summary>
        /// <value>The imports.</value>
        public string Imports { get; set; }

        /// <summary>
        /// Gets or sets the pre execute script.
        /// </summary>
        /// <value>The pre execute script.</value>
        public string PreExecuteScript { get; set; }

        /// <summary>
        /// Gets or sets the script.
        /// </summary>
        /// <value>The script.</value>
        public string Script { get; set; }

        /// <summary>
        /// Gets or sets the post execute script.
        /// </summary>
        /// <value>The post execute script.</value>
        public string PostExecuteScript { get; set; }

        /// <summary>
        /// Gets or sets to probe to which the result of this rule execution is bound.
        /// </summary>
        /// <value>To probe to which the result of this rule execution is bound.</value>
        public Probe BoundToProbe { get; set; }

        /// <summary>
        /// Gets or sets the bound to probe unique identifier.
        /// </summary>
        /// <value>The bound to probe unique identifier.</value>
        public int? BoundToProbeId { get; set; }

        /// <summary>
        /// Gets or sets the accepted error rate under which the test rule should be turned to Failed.
        /// </summary>
        /// <value>The accepted error rate under which the test rule should be turned to Failed.</value>
        public decimal FaultTolerance { get; set; }

        /// <summary>
        /// Gets or sets the fault tolerance <see cref="FaultToleranceType"/>.
        /// </summary>
        /// <value>The fault tolerance <see cref="FaultToleranceType" />.</value>
        public FaultToleranceType FaultToleranceType { get; set; }

        /// <summary>
        /// Gets or sets the results in which this <see cref="TestRule"/> was executed in.
        /// </summary>
        /// <value>The <see cref="TestRuleResult"/>.</value>
        public ICollection<TestRuleResult> Results { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is deleted.
        /// </summary>
        /// <value><c>true</c> if this instance is deleted; otherwise, <c>false</c>.</value>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Gets or sets the deleted at.
        /// </summary>
        /// <value>The deleted at.</value>
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }
    }
}
