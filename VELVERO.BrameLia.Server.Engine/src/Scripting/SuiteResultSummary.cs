/*
 * Summarizes a suite run by counting test results per status, matching each stored status string
 * against the lowercased TestResultStatusEnum name, and derives a success rate from finished
 * outcomes.
 */
using System.Collections.Generic;
using System.Linq;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    public class SuiteResultSummary
    {
        public SuiteResultSummary()
        {
            TestResults= new List<TestResultSummary>();
        }

        public long RunId { get; set; }
        /// <summary>
        /// The internal setter means outside code can only change the list in place.
        /// </summary>
        public List<TestResultSummary> TestResults { get; internal set; }

        /// <summary>
        /// Each count rescans the whole list on every read, and a status stored as "Success" rather
        /// than "success" is not counted.
        /// </summary>
        public int SucceededCount=>TestResults.Count(i=>i.TestResultStatus == TestResultStatusEnum.Success.ToString().ToLower());

        public int FailedCount=> TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.Failed.ToString().ToLower());

        public int ExceptionsCount => TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.Exception.ToString().ToLower());
        public int NotEnoughProbesCount => TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.NotEnoughProbes.ToString().ToLower());

        public int DifferentDimensionalityCount => TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.DifferentDimensionality.ToString().ToLower());

        public int NotEvaluatedCount => TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.NotEvaluated.ToString().ToLower());

        public int ExecutingCount => TestResults.Count(i => i.TestResultStatus == TestResultStatusEnum.Running.ToString().ToLower());

        public int TotalCount => TestResults.Count;

        public float SuccessRate
        {
            get
            {
                // Only success, failure and exception outcomes count toward the rate; running,
                // not-evaluated and other statuses are excluded.
                var totalFinal = SucceededCount + FailedCount + ExceptionsCount;

                // For example, 3 succeeded, 1 failed and 0 exceptions give 3/4*100 = 75; with no
                // finished results the rate is 100.
                return totalFinal > 0 ?  (float)SucceededCount/(float)totalFinal * 100 : 100;
            }
        }
    }

    public class TestResultSummary
    {
        public long RunId { get; set; }
        public int TestId { get; set; }
        public long TestResultId { get; set; }

        public string  TestResultStatus { get; set; }
        public int ExecutionSequence { get; set; }
    }
}
