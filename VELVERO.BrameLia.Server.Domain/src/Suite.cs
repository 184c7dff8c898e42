/*
 * Maps dbo.Suites, a named group of tests with an optional control script and the schedulings that
 * run it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Suites", Schema = "dbo")]
    public class Suite
    {
        /// <summary>
        /// Starting both collections empty lets callers add tests or schedulings to a new suite
        /// without first checking for null.
        /// </summary>
        public Suite()
        {
            Tests = new HashSet<SuiteTest>();
            Schedulings = new HashSet<SuiteScheduling>();
        }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SuiteId { get; set; }

        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(500)]
        public string Description { get; set; }

        public string ControlScript { get; set; }

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Tests is left out of JSON while Schedulings is written with the suite; SuiteScheduling
        /// ignores its Suite back-reference, which keeps that output from looping.
        /// </summary>
        [JsonIgnore]
        public ICollection<SuiteTest> Tests { get; set; }

        public ICollection<SuiteScheduling> Schedulings { get; set; }
    }
}
