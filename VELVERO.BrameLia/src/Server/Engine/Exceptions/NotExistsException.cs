  /*
   * Exception subtype that adds nothing beyond its type and an optional message.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class NotExistsException : Exception
    {
        public NotExistsException()
        {
        }

        public NotExistsException(string message) : base(message)
        {
        }
    }
}
