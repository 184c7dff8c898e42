  /*
   * Plain Exception subtype with an optional message that adds no fields; callers tell it apart by
   * type.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class AlreadyDoneException : Exception
    {
        public AlreadyDoneException()
        {
        }

        public AlreadyDoneException(string message) : base(message)
        {
        }
    }
}
