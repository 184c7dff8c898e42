  /*
   * Exception subtype that adds no data of its own and carries only an optional message; callers
   * catch it by type.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
        {
        }

        public AccessDeniedException(string message) : base(message)
        {
        }
    }
}
