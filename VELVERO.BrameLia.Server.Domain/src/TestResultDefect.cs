using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using VELVERO.BrameLia.Common;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// Class TestResultDefect.
    /// </summary>
    [Table("TestResultDefects", Schema = "dbo")]
    public class TestResultDefect
    {
        public TestResultDefect()
        {
            LocationString = string.Empty;
        }

        /// <summary>
        /// Gets or sets the test result defect unique identifier.
        /// </summary>
        /// <value>The test result defect unique identifier.</value>
        [Key]
        [DatabaseGenerated( DatabaseGeneratedOption.Identity )]
        public long TestResultDefectId { get; set; }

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
        /// Gets or sets the location.
        /// </summary>
        /// <value>The location.</value>
        [Required]
        [Column("Location")]
        [MaxLength(4000)]
        public string LocationString { get; set; }

        [MaxLength(2000)]
        public string Key { get; set; }


        [NotMapped]
        public List<long> Location
        {
            get
            {
                return LocationString.Split(',').Select(token => token.Trim()).Where(token => !string.IsNullOrWhiteSpace(token)).Select(token => long.Parse(token)).ToList();
            }
            set {
                if(value == null || value.Count == 0) LocationString = string.Empty;
                else LocationString = string.Join(",", value);
            }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        [MaxLength( 1000 )]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        public int? Code { get; set; }

        /// <summary>
        /// Gets or sets the payload JSON.
        /// </summary>
        /// <value>The payload JSON.</value>
        public string PayloadJson { get; set; }

        /// <summary>
        /// Gets or sets the details JSON.
        /// </summary>
        /// <value>The details JSON.</value>
        public string DetailsJson { get; set; }

        /// <summary>
        /// Gets or sets the issue test results.
        /// </summary>
        /// <value>The issue test results.</value>
        [JsonIgnore]
        public ICollection<IssueTestResult> Issues { get; set; }
    }
}
