using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    /// <summary>
    /// Something a step needs before it can run is missing (e.g. required method settings).
    /// </summary>
    public class PrerequisitesNotMetException : Exception
    {
        public PrerequisitesNotMetException(string message)
            : base(message)
        {
        }
    }
}
