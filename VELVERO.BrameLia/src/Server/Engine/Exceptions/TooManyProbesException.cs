  /*
   * Exception subtype that adds no data; only its type and an optional message tell it apart.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class TooManyProbesException : Exception
    {
        public TooManyProbesException()
        {
        }

        public TooManyProbesException(string message) : base(message)
        {
        }
    }
}
