using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class TestResultDefectStats.
    /// </summary>
    [Table( "TestResultDefectStats", Schema = "dbo" )]
    public class TestResultDefectStats
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultDefectStats"/> class.
        /// </summary>
        public TestResultDefectStats()
        {
            Total = 0;
            Stored = 0;
        }

        /// <summary>
        /// Gets or sets the test result defect stats unique identifier.
        /// </summary>
        /// <value>The test result defect stats unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public long TestResultDefectStatsId { get; set; }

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
        /// Gets or sets the test rule result unique identifier.
        /// </summary>
        /// <value>The test rule result unique identifier.</value>
        public long? TestRuleResultId { get; set; }

        /// <summary>
        /// Gets or sets the test rule result.
        /// </summary>
        /// <value>The test rule result.</value>
        [JsonIgnore]
        public TestRuleResult TestRuleResult { get; set; }

        /// <summary>
        /// Gets or sets the probe value unique identifier.
        /// </summary>
        /// <value>The probe value unique identifier.</value>
        public long? ProbeValueId { get; set; }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        public int? Code { get; set; }

        /// <summary>
        /// Gets or sets the total.
        /// </summary>
        /// <value>The total.</value>
        public int Total { get; set; }

        /// <summary>
        /// Gets or sets the stored.
        /// </summary>
        /// <value>The stored.</value>
        public int Stored { get; set; }
    }
}
