/*
 * Holds a manifest's license block: the license type, license paths keyed by locale, and whether
 * consent is required.
 */
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
	public class License
	{
		public License()
		{
			Path = new Dictionary<string, string>();
		}
		public string Type { get; set; }
		public Dictionary<string, string> Path { get; set; }
		public bool ConsentNeeded { get; set; }
	}
}
