/*
 * Serializable set of identifiers and names for the run, suite and test a script executes in,
 * exposed to scripts through the globals' Context property.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    [Serializable]
    public class ScriptContext
    {
        public long RunId { get; set; }

        public string RunType { get; set; }
        public string RunScope { get; set; }
        public int? RunScopeIdentifier { get; set; }
        public int SuiteId { get; set; }
        public string SuiteName { get; set; }
        public int TestId { get; set; }
        public string TestName { get; set; }
    }
}
