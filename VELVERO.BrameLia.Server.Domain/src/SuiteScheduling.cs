/*
 * Maps dbo.SuiteSchedulings, a named cron schedule that can be switched on or off for one suite
 * and stores both an IANA and a Windows time zone id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("SuiteSchedulings", Schema = "dbo")]
    public class SuiteScheduling
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SuiteSchedulingId { get; set; }

        public int SuiteId { get; set; }

        /// <summary>
        /// JsonIgnore here stops a suite-to-scheduling-to-suite loop when a Suite is serialized
        /// along with its Schedulings.
        /// </summary>
        [JsonIgnore]
        public Suite Suite { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }

        /// <summary>
        /// CronExpression has no Required attribute, so a scheduling may be saved without one.
        /// </summary>
        [MaxLength(500)]
        public string CronExpression { get; set; }

        public bool IsActive { get; set; }

        [MaxLength(50)]
        public string TimeZoneIanaId { get; set; }

        [MaxLength(50)]
        public string TimeZoneWindowsId { get; set; }
    }
}
