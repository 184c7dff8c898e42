using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    /// <summary>
    /// Thrown when a value cannot be converted into the requested form.
    /// </summary>
    public class ConversionException : Exception
    {
        public ConversionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
