/*
 * Holds the data an alert sees for one event: which event occurred, the loaded run, test, suite or
 * issues, and summary counts of test results.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public class EventContext
    {
        public EventGroups EventGroup { get; set; }
        public Events Event { get; set; }
        public EventScopes? EventScope { get; set; }

        public Run Run { get; set; }
        public Test Test { get; set; }
        public TestResult TestResult { get; set; }
        public Suite Suite { get; set; }
        public Statistics Statistics { get; set; }
        public List<Issue> Issues { get; set; }
    }

    public class Statistics
    {
        /// <summary>
        /// Percentage from 0 to 100 when results were executed, e.g. 3 of 4 successful gives 75;
        /// otherwise 1.
        /// </summary>
        public float SuccessRate { get; set; }
        public int ExecutedCount { get; set; }
        public int SuccessfulCount { get; set; }
        public int FailedCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
