/*
 * Row shape for one test result, keyed by TestResultId, with its test, status and creation time,
 * and the run and run type it belongs to.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace VELVERO.BrameLia.Server.Domain.Statistics
{
    public class TestResultsPerTest
    {
        [Key]
        public long TestResultId { get; set; }
        public int TestId { get; set; }
        public string TestStatus { get; set; }
        public DateTime CreatedAt { get; set; }
        public long RunId { get; set; }
        public string RunType { get; set; }
    }
}
