using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ProbeValues", Schema = "dbo")]
    public class ProbeValue
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long ProbeValueId { get; set; }

        public long TestResultId { get; set; }

        [JsonIgnore]
        public TestResult TestResult { get; set; }

        /// <summary>
        /// Id of the probe as defined in the script.
        /// </summary>
        public int ProbeId { get; set; }

        [JsonIgnore]
        public Probe Probe { get; set; }

        /// <summary>
        /// To probe in executable form (e.g. SQL statement).
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// The value of the probe, formatted with the same algorithm the FLAG framework uses.
        /// </summary>
        public string ValueFormatted { get; set; }

        public bool? ValueBoolean { get; set; }
        public DateTime? ValueDateTime { get; set; }
        public decimal? ValueNumeric { get; set; }
        public string ValueString { get; set; }
        public string ValueJson { get; set; }

        [Column("ProbeValueStatusId")]
        public int StatusId { get; set; }

        [JsonIgnore]
        [ForeignKey("StatusId")]
        public ProbeValueStatus Status { get; set; }

        public string Exception { get; set; }

        public DateTime CreatedAt { get; set; }

        // All durations are in milliseconds.
        public double? Duration { get; set; }
        public double? ReadDuration { get; set; }
        public double? CacheDuration { get; set; }
        public double? ConvertDuration { get; set; }
        public double? OtherDuration { get; set; }
    }
}
