using System;

namespace VELVERO.BrameLia.Server.Engine.Results
{
    public class TestConnectivityResult
    {
        public bool CanTestConnectivity { get; set; }

        /// <summary>
        /// Represents the result of test connection, if can test connectivity is false, this return null state.
        /// </summary>
        public bool? CanConnect { get; set; }

        /// <summary>
        /// Represetns the exception (if any).
        /// </summary>
        public Exception Exception { get; set; }


        /// <summary>
        /// Represents the message from test.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Represents the code from test.
        /// </summary>
        public string Code { get; set; }
    }
}
