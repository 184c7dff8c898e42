/*
 * Deserialized form of a package's manifest.yaml, parsed again by PackageService on import,
 * license lookup, validation and run. The texts Name, Description, Icon and HelpUrl are keyed by
 * language code. The constructor creates every collection up front, so keys absent from the YAML
 * leave empty lists and dictionaries rather than null.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
	public class Manifest
	{
		public Manifest()
		{
			Actions = new List<ActionDefinition>();
			Artifacts = new List<ManifestArtifact>();
			Categories = new List<string>();
			Name = new Dictionary<string, string>();
			Description = new Dictionary<string, string>();
			Icon = new Dictionary<string, string>();
			HelpUrl = new Dictionary<string, string>();
		}
		public int PackageVersion { get; set; }
		/// <summary>
		/// Key used as the fallback in the per-language dictionaries when an available language has
		/// no entry of its own.
		/// </summary>
		public string DefaultLocale { get; set; }
		public string GlobalId { get; set; }
		public string Version { get; set; }
		public Dictionary<string, string> Name { get; set; }
		public Dictionary<string, string> Description { get; set; }
		public Dictionary<string, string> Icon { get; set; }
		public Dictionary<string, string> HelpUrl { get; set; }
		public List<string> Categories { get; set; }
		public Publisher Publisher { get; set; }
		public License License { get; set; }
		public List<ActionDefinition> Actions { get; set; }
		public List<ManifestArtifact> Artifacts { get; set; }
	}
}
