/*
 * Maps dbo.TestResultParameterValues: one named value per row, held in one of four nullable typed
 * columns and tied to a test result by an optional id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The value a parameter had when a test was executed.
    /// </summary>
    [Table("TestResultParameterValues", Schema = "dbo")]
    public class TestResultParameterValue
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long TestResultParameterValueId { get; set; }

        /// <summary>
        /// TestResultId is nullable, so a row can exist without any test result.
        /// </summary>
        public long? TestResultId { get; set; }

        [JsonIgnore]
        public TestResult TestResult { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// All four value columns accept null, and nothing here requires exactly one of them to be
        /// set.
        /// </summary>
        public string ValueString { get; set; }

        public long? ValueInteger { get; set; }

        public decimal? ValueNumeric { get; set; }

        public bool? ValueBoolean { get; set; }
    }
}
