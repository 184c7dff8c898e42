/*
 * Maps a run in dbo.Runs with its start and optional finish time, its type, its scope and the test
 * results it produced. The constructor starts TestResults as an empty set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Runs", Schema = "dbo")]
    public class Run
    {
        public Run()
        {
            this.TestResults = new HashSet<TestResult>();
        }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long RunId { get; set; }

        public DateTime StartedAt { get; set; }

        /// <summary>
        /// FinishedAt is nullable, unlike StartedAt.
        /// </summary>
        public DateTime? FinishedAt { get; set; }

        public int RunTypeId { get; set; }
        public RunType RunType { get; set; }

        [Column("RunScopeId")]
        public int RunScopeId { get; set; }

        /// <summary>
        /// ForeignKey ties this navigation to RunScopeId; it is kept out of JSON, so clients see
        /// only the id.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("RunScopeId")]
        public RunScope RunScope { get; set; }

        /// <summary>
        /// RunScopeIdentifier is optional and separate from RunScopeId.
        /// </summary>
        public int? RunScopeIdentifier { get; set; }

        public ICollection<TestResult> TestResults { get; set; }
    }
}
