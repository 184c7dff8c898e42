/*
 * An exception for requests that fail validation, with an optional JSON payload carrying extra
 * details. The message-only constructor leaves Payload null. The three-argument constructor stores
 * both the cause and the payload.
 */
using System;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Common.Exceptions
{
    /// <summary>
    /// Exception that is thrown if the client provides an invalid or incomplete request, therefore the request cannot be validated.
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ValidationException"/>
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ValidationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ValidationException"/>
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        /// <param name="payload">Additional information</param>
        public ValidationException(string message, Exception innerException, JObject payload) : base(message, innerException)
        {
            // The payload is stored as given, including null, and can still be replaced later
            // through the public setter.
            this.Payload = payload;
        }

        /// <summary>
        /// Additional information about the event.
        /// </summary>
        public JObject Payload { get; set; }
    }
}
