/*
 * Pairs a manifest action name, such as install, with the pipe file that action runs.
 */
namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
	public class ActionDefinition
	{
		public string Action { get; set; }
		public string Pipe { get; set; }
	}
}
