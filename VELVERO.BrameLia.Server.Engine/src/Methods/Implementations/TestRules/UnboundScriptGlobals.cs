/*
 * Script globals type adding nothing to ExecuteScriptGlobalBase beyond a parameterless
 * constructor.
 */
using VELVERO.BrameLia.Server.Engine.Scripting;

namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.TestRules
{
	public class UnboundScriptGlobals : ExecuteScriptGlobalBase
	{
		public UnboundScriptGlobals() { }
	}
}
