/*
 * Plain settable properties for a publisher: identifier, name, logo image and URL.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
	public class Publisher
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string LogoImage { get; set; }
		public string Url { get; set; }
	}
}
