using System;
using System.Collections.Generic;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Results
{
    public class EvaluateTestResult
    {
        public EvaluateTestResult()
        {
            Defects = new List<TestResultDefect>();
            DefectStats = new List<TestResultDefectStats>();
        }

        /// <summary>
        /// The status of the test result.
        /// </summary>
        public TestResultStatusEnum Status { get; set; }

        /// <summary>
        /// Error message that has occured while running the test.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Localized message of exception.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Message id of localized message.
        /// </summary>
        public int? MessageId { get; set; }

        /// <summary>
        /// List of details (defects) that has failed while running the test.
        /// </summary>
        public List<TestResultDefect> Defects { get; set; }

        /// <summary>
        /// List of aggregated details (defects).
        /// </summary>
        public List<TestResultDefectStats> DefectStats { get; set; }
    }
}
