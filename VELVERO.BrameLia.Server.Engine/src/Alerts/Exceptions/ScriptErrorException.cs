/*
 * Exception with fixed messages for a failed alert script; the second constructor keeps the
 * original exception as the inner exception.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Exceptions
{
    public class ScriptErrorException : Exception
    {
        public ScriptErrorException() : base("A Script-Error occured. Maybe the syntax is wrong, or you return the wrong type!") { }

        public ScriptErrorException(Exception innerException) : base("An Exception occured while executing the script!", innerException) { }
    }
}
