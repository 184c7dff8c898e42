namespace VELVERO.BrameLia.Server.Engine.Results
{
    public abstract class TakeProbeResult
    {
        /// <summary>
        /// The duration of the execution time when starts generate until returns the result set.
        /// </summary>
        public double TotalDuration { get; set; }
        
        /// <summary>
        /// The execution time of reading the data from the database.
        /// </summary>
        public double ReadDuration { get; set; }

        /// <summary>
        /// The execution time of caching the result into the memory.
        /// </summary>
        public double CacheDuration { get; set; }

        /// <summary>
        /// The execution time of convert the result set into the .net object model list.
        /// </summary>
        public double ConvertDuration { get; set; }

        /// <summary>
        /// Duration of other operation.
        /// </summary>
        public double OtherDuration { get; set; }

        /// <summary>
        /// The query executed in the database.
        /// </summary>
        public string Query { get; set; }
    }

    public class TakeProbePermanentResult : TakeProbeResult
    {
        /// <summary>
        /// The name of the table when the result is a permanent result with table.
        /// </summary>
        public string AnalysisTableName { get; set; }
    }

    public class TakeProbeTransientResult : TakeProbeResult
    {
        /// <summary>
        /// The result value when the probe result is transient.
        /// </summary>
        public object TransientProbeValue { get; set; }
    }
}
