/*
 * Holds how long a command took, as a settable TimeSpan.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public class CommandResult
    {
        public TimeSpan Duration { get; set; }
    }
}
