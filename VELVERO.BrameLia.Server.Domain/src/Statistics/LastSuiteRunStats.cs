/*
 * Row shape for one suite's run statistics, with counts by outcome, a status, start and finish
 * times and a success rate. The Key attribute marks the nullable RunId as the key for entity
 * mapping.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace VELVERO.BrameLia.Server.Domain.Statistics
{
    public class LastSuiteRunStats
    {
        public int SuiteId { get; set; }
        public string Name { get; set; }
        [Key]
        public long? RunId { get; set; }
        public long Rank { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string Status { get; set; }

        public int Total { get; set; }
        public int Executing { get; set; }
        public int Executed { get; set; }
        public int Success { get; set; }
        public int Failed { get; set; }
        public int Error { get; set; }

        public double Successrate { get; set; }

    }
}
