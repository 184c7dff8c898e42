/*
 * Maps a fixed probe value in dbo.Probes_Static, keyed by ProbeId, with one nullable column per
 * value type and deletion fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("Probes_Static", Schema="dbo")]
    public class StaticProbe
    {
        [Key]
        public int ProbeId { get; set; }

        public string ValueString { get; set; }
        public bool? ValueBoolean { get; set; }
        public decimal? ValueNumeric { get; set; }
        public DateTime? ValueDateTime { get; set; }

        /// <summary>
        /// Unlike ScriptMethod, IsDeleted and DeletedAt here are not hidden from JSON.
        /// </summary>
        public bool IsDeleted { get; set; }

        public DateTime? DeletedAt { get; set; }
    }
}
