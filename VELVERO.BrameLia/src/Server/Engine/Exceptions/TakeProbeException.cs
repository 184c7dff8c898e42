using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    /// <summary>
    /// A probe could not be taken; carries the query and the durations (ms) measured until the failure.
    /// </summary>
    public class TakeProbeException : Exception
    {
        public TakeProbeException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public string Query { get; set; }

        public double TotalDuration { get; set; }

        public double ReadDuration { get; set; }

        public double CacheDuration { get; set; }

        public double ConvertDuration { get; set; }

        public double OtherDuration { get; set; }
    }
}
