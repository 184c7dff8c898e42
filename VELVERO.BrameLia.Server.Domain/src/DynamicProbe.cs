/*
 * Holds the query settings of a probe in dbo.Probes_Dynamic, keyed by the parent probe's id, so
 * each probe has at most one row here, and linked to the datasource the query runs against. The
 * extraction enum reaches the database as text through ExtractionString.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Probes_Dynamic", Schema = "dbo")]
    public class DynamicProbe
    {
        #region Table

        /// <summary>
        /// Foreign Key for the parent Probe
        /// </summary>
        [Key]
        public int ProbeId { get; set; }
        /// <summary>
        /// Foreign Key for the queried datasource
        /// </summary>
        [Required]
        public int DatasourceId { get; set; }
        public Datasource Datasource { get; set; }

        [Required]
        public string Query { get; set; }
        /// <summary>
        /// DefaultValue is metadata only; a new instance holds 0 until this is set.
        /// </summary>
        [Required, DefaultValue(3600)]
        public int QueryTimeout { get; set; }

        [JsonIgnore, NotMapped]
        public ProbeExtraction Extraction { get; set; }

        [JsonProperty("extraction"), Column("Extraction")]
        [Required, MaxLength(100)]
        public string ExtractionString
        {
            // Writes the upper-case member name and parses case-insensitively, throwing on null or
            // unknown names.
            get => Extraction.ToString().ToUpper();
            set => Extraction = (ProbeExtraction)Enum.Parse(typeof(ProbeExtraction), value, true);
        }

        [MaxLength(1000)]
        public string Column { get; set; }
        [MaxLength(1000)]
        public string IdentityColumn { get; set; }
        [MaxLength(1000)]
        public string Function { get; set; }

        // Text-based filter for all types of datasources
        [MaxLength(1000)]
        public string Filter { get; set; }

        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }

        #endregion
    }
}
