/*
 * Pairs a domain Alert with its trigger scripts, each AlertTrigger held next to the Roslyn Script
 * compiled for it.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis.Scripting;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public class CompiledAlert
    {
        public Alert Alert { get; set; }
        public List<CompiledTriggerScript> CompiledTriggerScripts { get; set; }
    }

    public class CompiledTriggerScript
    {
        public AlertTrigger Trigger { get; set; }
        public Script<object> Script { get; set; }
    }
}
