  /*
   * Exception subtype distinguished only by its type, with an optional message and no extra data.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class AlreadyExistsException : Exception
    {
        public AlreadyExistsException()
        {
        }

        public AlreadyExistsException(string message) : base(message)
        {
        }
    }
}
