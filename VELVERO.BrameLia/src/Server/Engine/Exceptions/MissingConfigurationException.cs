using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    /// <summary>
    /// A setting the step needs is not configured.
    /// </summary>
    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message)
            : base(message)
        {
        }
    }
}
