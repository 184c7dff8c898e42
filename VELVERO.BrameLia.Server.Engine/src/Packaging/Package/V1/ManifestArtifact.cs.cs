/*
 * Describes one artifact listed in a package manifest: its type and identifiers, display texts,
 * media links, an optional home-page rank and a visibility flag. The constructor starts Tags as an
 * empty list, so a manifest without tags yields no null.
 */
using VELVERO.BrameLia.Server.Domain;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
	public class ManifestArtifact
	{
		public ManifestArtifact()
		{
			Tags = new List<string>();
		}
		public ArtifactType ArtifactType { get; set; }
		public string GlobalId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string ShortDescription { get; set; }
		public string MetaDescription { get; set; }
		public string VideoUrl { get; set; }
		public int? HomeRank { get; set; }
		public string Logo { get; set; }
		public bool Show { get; set; }
		public List<string> Tags { get; set; }
	}
}
