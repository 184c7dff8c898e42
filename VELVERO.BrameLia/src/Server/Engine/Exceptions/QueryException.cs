using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    /// <summary>
    /// A query on a datasource failed; carries the query and its duration (ms).
    /// </summary>
    public class QueryException : Exception
    {
        public QueryException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public string Query { get; set; }

        public double Duration { get; set; }
    }
}
