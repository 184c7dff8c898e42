/*
 * Stores uploaded package zips in the database and later reopens them to read the license or to
 * validate or run their install pipe. Import parses manifest.yaml from the archive, then inside
 * one transaction upserts the publisher, the package row (matched by GlobalId, with the whole zip
 * kept in PackageData) and one translation per available language. License lookup, validation and
 * run each reload PackageData, parse the manifest again and unpack every non-empty entry into an
 * in-memory filesystem. Validation and run then hand the install pipe to the pipe engine with that
 * filesystem registered under the name "package".
 */
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Filesystem;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Packaging.Package.V1;
using VELVERO.BrameLia.Server.Engine.Packaging.Validation;
using VELVERO.BrameLia.Server.Engine.Services;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using File = VELVERO.BrameLia.Pipes.Filesystem.File;

namespace VELVERO.BrameLia.Server.Engine.Packaging
{
	public class PackageService : IPackageService
	{
		private readonly ILogger logger;
		private readonly DomainContext domainContext;
		private readonly ILanguageService languageService;
		private readonly IPipeEngine pipeEngine;
		/// <summary>
		/// When true, an import whose GlobalId is already stored must carry a strictly higher
		/// version than the stored one; it is read only in ImportPackageAsync.
		/// </summary>
		private readonly bool installNewerVersionsOnly;

		public PackageService(ILogger logger,
			DomainContext domainContext,
			ILanguageService languageService,
			IPipeEngine pipeEngine)
		{
			this.logger = logger;
			this.domainContext = domainContext;
			this.languageService = languageService;
			this.pipeEngine = pipeEngine;
		}

		public async Task<List<Domain.Package>> GetAllPackagesAsync()
		{
			return await this.domainContext.Packages.Include(t => t.Translations).Include(t => t.Publisher).ToListAsync();
		}

		public async Task<Domain.Package> GetPackageByIdAsync(int packageId)
		{
			return await this.domainContext.Packages.Include(t => t.Translations).Include(t => t.Publisher).FirstOrDefaultAsync(p => p.PackageId.Equals(packageId));
		}

		/// <summary>
		/// Returns the stored package reloaded with its publisher and translations. Any failure
		/// inside the transaction is rethrown wrapped with the manifest's GlobalId, and nothing is
		/// committed.
		/// </summary>
		public async Task<Domain.Package> ImportPackageAsync(MemoryStream zipContent)
		{
			logger.Information("Importing package.");
			var zip = new ZipArchive(zipContent);
			// MemoryStream.ToArray copies the whole content regardless of position, so the stored
			// bytes are the complete zip even after ZipArchive has read from the stream.
			var zipBytes = zipContent.ToArray();
			// Parsed before the transaction begins, so a zip without a manifest or with invalid
			// YAML fails before any database work, and that error is not wrapped by the catch
			// below.
			var manifest = await PackageService.ExtractManifestAsync(zip);
			using (var transaction = this.domainContext.Database.BeginTransaction())
			{
				Domain.Package package = null;
				try
				{
					// The publisher is matched by the id given in the manifest. A missing one is
					// created, and an existing one has its name, logo and URL overwritten. A
					// manifest without a publisher block throws here and surfaces through the
					// catch below.
					var publisher = await this.domainContext.Publishers.FirstOrDefaultAsync(p => p.PublisherId.Equals(manifest.Publisher.Id));
					if (publisher == null)
					{
						logger.Verbose("Creating publisher {0}.", manifest.Publisher.Name);
						publisher = new Domain.Publisher
						{
							PublisherId = manifest.Publisher.Id,
							Name = manifest.Publisher.Name,
							LogoImage = manifest.Publisher.LogoImage,
							Url = manifest.Publisher.Url
						};
						this.domainContext.Publishers.Add(publisher);
					}
					else
					{
						publisher.Name = manifest.Publisher.Name;
						publisher.LogoImage = manifest.Publisher.LogoImage;
						publisher.Url = manifest.Publisher.Url;
					}

					package = await this.domainContext.Packages.Include(p => p.Publisher).Include(p => p.Translations).FirstOrDefaultAsync(p => p.GlobalId.Equals(manifest.GlobalId));
					// Packages are identified by GlobalId, so importing a zip whose GlobalId is
					// already known updates that row in place instead of adding a second one.
					if (package == null)
					{
						logger.Verbose("Creating package {0}.", manifest.GlobalId);

						package = new Domain.Package
						{
							GlobalId = manifest.GlobalId,
							Version = manifest.Version,
							Categories = manifest.Categories != null ? string.Join(",", manifest.Categories) : "",
							Translations = new List<Domain.PackageTranslation>(),
							PackageData = zipBytes,
							Publisher = publisher
						};
						this.domainContext.Packages.Add(package);
					}
					else
					{
						logger.Verbose("Updating package {0}.", manifest.GlobalId);
						// Version.Parse needs dotted numbers such as 1.2.0. With 1.2.0 stored,
						// importing 1.2.0 throws the already-installed error, 1.1.9 throws the
						// downgrade error, and 1.3.0 proceeds.
						if (installNewerVersionsOnly)
						{
							Version oldVersion = Version.Parse(package.Version);
							Version newVersion = Version.Parse(manifest.Version);

							if (newVersion == oldVersion)
							{
								throw new Exception($"The version {oldVersion} of package '{manifest.GlobalId}' is already installed!");
							}
							else if (newVersion < oldVersion)
							{
								throw new Exception($"Cannot downgrade package '{manifest.GlobalId}' from installed version {oldVersion} to {newVersion}!");
							}
						}

						package.Version = manifest.Version;
						package.Categories = manifest.Categories != null ? string.Join(",", manifest.Categories) : "";
						package.PackageData = zipBytes;
					}

					// Translations are kept for each language the language service reports.
					// Existing rows are reused by LanguageId and missing ones are added.
					var availableLanguages = await this.languageService.GetAvailableLanguagesAsync();
					foreach (var lang in availableLanguages)
					{
						var packageTranslation = package.Translations.FirstOrDefault(tx => tx.LanguageId.Equals(lang.LanguageId));
						if (packageTranslation == null)
						{
							packageTranslation = new Domain.PackageTranslation { LanguageId = lang.LanguageId };
							package.Translations.Add(packageTranslation);
						}
						// Each text falls back to the DefaultLocale entry when the language code
						// has no key. With languages en and de, a Name holding only en and
						// DefaultLocale en, both translations get the en name. If DefaultLocale
						// itself has no key, the indexer throws and the import rolls back through
						// the catch.
						packageTranslation.Name = manifest.Name.ContainsKey(lang.Code) ? manifest.Name[lang.Code] : manifest.Name[manifest.DefaultLocale];
						packageTranslation.Description = manifest.Description.ContainsKey(lang.Code) ? manifest.Description[lang.Code] : manifest.Description[manifest.DefaultLocale];
						packageTranslation.Icon = manifest.Icon.ContainsKey(lang.Code) ? manifest.Icon[lang.Code] : manifest.Icon[manifest.DefaultLocale];
						packageTranslation.HelpUrl = manifest.HelpUrl.ContainsKey(lang.Code) ? manifest.HelpUrl[lang.Code] : manifest.HelpUrl[manifest.DefaultLocale];
					}

					// Saving assigns the PackageId of a new package, which the reload after the
					// commit depends on.
					await this.domainContext.SaveChangesAsync();

					// Publisher, package and translations are committed as one unit. If anything
					// throws before this line, disposing the uncommitted transaction rolls all of
					// it back.
					transaction.Commit();
				}
				catch (Exception ex)
				{
					throw new Exception("Couldn't install package with globalId '" + manifest.GlobalId + "' because an exception occured!", ex);
				}
				package = await this.domainContext.Packages.Include(p => p.Publisher).Include(p => p.Translations).FirstOrDefaultAsync(p => p.PackageId.Equals(package.PackageId));
				// The package logged and returned here was just re-read by PackageId after the
				// commit, so its publisher and translations come from the database.
				logger.Information("Package {0} successfully imported.", package.GlobalId);
				return package;
			}
		}

		/// <summary>
		/// Rebuilds the package's filesystem from PackageData and returns the file named by the
		/// manifest's English license path. Throws NotExistsException for an unknown id.
		/// </summary>
		public async Task<File> GetLicenseAsync(int packageId)
		{
			var package = await this.domainContext.Packages.FirstOrDefaultAsync(p => p.PackageId.Equals(packageId));
			if (package == null)
			{
				throw new NotExistsException($"A package with PackageId={packageId} doesn't exist!");
			}
			var zipStream = new MemoryStream(package.PackageData);
			var zip = new ZipArchive(zipStream);
			var manifest = await ExtractManifestAsync(zip);
			var allFiles = await PackageService.ExtractAllFilesFromZipAsync(zip);
			MemoryFilesystem packageFilesystem = new MemoryFilesystem();
			foreach (var file in allFiles)
			{
				await packageFilesystem.AddFileAsync(new File() { Name = file.Key, Data = file.Value });
			}

			// Only the "en" entry of License.Path is read; a manifest without a License block or
			// without that key throws here.
			var licenseUri = manifest.License.Path["en"];
			if (licenseUri.Contains("://"))
			{
				return await packageFilesystem.GetFileAsync(licenseUri);
			}
			else
			{
				throw new Exception("The license-path must contain the name of the filesystem.");
			}
		}

		/// <summary>
		/// Takes the first entry whose file name, whatever its folder or letter case, is
		/// manifest.yaml or manifest.yml, and deserializes it into a Manifest. A missing manifest
		/// throws FileNotFoundException directly, while read or YAML errors are wrapped in a
		/// generic exception that keeps the cause as its inner exception.
		/// </summary>
		private async static Task<Manifest> ExtractManifestAsync(ZipArchive zip)
		{
			var manifestFile = zip.Entries.FirstOrDefault(e => e.Name.Equals("manifest.yaml", StringComparison.InvariantCultureIgnoreCase)
				|| e.Name.Equals("manifest.yml", StringComparison.InvariantCultureIgnoreCase));
			if (manifestFile == null)
			{
				throw new FileNotFoundException("Cannot find the manifest.yaml or manifest.yml file in the package!");
			}
			try
			{
				using (var reader = new StreamReader(manifestFile.Open(), Encoding.UTF8))
				{
					string content = await reader.ReadToEndAsync();

					// Deserialize the contents of the yaml-file into the defined object.	
					var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
					// Keys absent from the YAML keep the empty collections created by the Manifest
					// constructor.
					return deserializer.Deserialize<Manifest>(content);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("The package couldn't be extracted!", ex);
			}
		}

		/// <summary>
		/// Reads each entry of the archive synchronously into a dictionary keyed by path and
		/// returns an already completed task. Entries with Length 0, which include folder entries,
		/// are skipped.
		/// </summary>
		private static Task<Dictionary<string, byte[]>> ExtractAllFilesFromZipAsync(ZipArchive zip)
		{
			Dictionary<string, byte[]> zipFileContents = new Dictionary<string, byte[]>();

			var zipFiles = zip.Entries.Where(e => e.Length > 0);
			foreach (var file in zipFiles)
			{
				var entryStream = file.Open();
				using (var packageFileStream = new MemoryStream())
				{
					entryStream.CopyTo(packageFileStream);
					var bytes = packageFileStream.ToArray();
					var fullName = file.FullName;
					// Drops everything up to and including the first slash, so
					// pkg/pipes/install.yaml becomes pipes/install.yaml. A root-level
					// manifest.yaml stays as it is, because IndexOf returns -1 and the substring
					// starts at 0.
					fullName = fullName.Substring(fullName.IndexOf("/") + 1);
					// Two entries that map to the same key after stripping, such as a/x.yaml and
					// b/x.yaml, make Add throw ArgumentException.
					zipFileContents.Add(fullName, bytes);
				}
			}
			return Task.FromResult(zipFileContents);
		}

		/// <summary>
		/// Prepares the package as RunPackageAsync does, but only asks the pipe engine to validate
		/// the install pipe. Returns that single result together with the manifest's
		/// license-consent flag.
		/// </summary>
		public async Task<PackageValidationResult> ValidatePackageAsync(int packageId, List<ParameterValue> parameters, CancellationToken cancellationToken)
		{
			var package = await this.domainContext.Packages.FirstOrDefaultAsync(p => p.PackageId.Equals(packageId));
			if (package == null)
			{
				throw new NotExistsException($"A package with PackageId={packageId} doesn't exist!");
			}

			var zipStream = new MemoryStream(package.PackageData);
			var zip = new ZipArchive(zipStream);
			var manifest = await ExtractManifestAsync(zip);
			var allFiles = await PackageService.ExtractAllFilesFromZipAsync(zip);
			MemoryFilesystem packageFilesystem = new MemoryFilesystem();
			foreach (var file in allFiles)
			{
				await packageFilesystem.AddFileAsync(new File() { Name = file.Key, Data = file.Value });
			}

			// With this comparer the filesystem name is case-insensitive, so package, Package and
			// PACKAGE all find the unpacked archive.
			Dictionary<string, IFilesystem> filesystems = new Dictionary<string, IFilesystem>(StringComparer.InvariantCultureIgnoreCase);
			filesystems.Add("package", packageFilesystem);

			// The install action is matched case-insensitively and the first match wins; a
			// manifest with no such action throws here.
			var installAction = manifest.Actions.FirstOrDefault(ac => ac.Action.Equals("install", StringComparison.InvariantCultureIgnoreCase));
			if (installAction == null)
			{
				throw new Exception("Couldn't find an install-action in the package-manifest! Can't install a package without that install-action.");
			}

			var pipeFilename = installAction.Pipe;
			if (pipeFilename.StartsWith("package://"))
			{
				pipeFilename = pipeFilename.Substring(10);
			}

			File pipeFile = null;
			try
			{
				// Only FileNotFoundException is turned into the message naming the missing pipe
				// file; other errors propagate unchanged.
				pipeFile = await packageFilesystem.GetFileAsync(pipeFilename);
			}
			catch (FileNotFoundException)
			{
				throw new Exception("The pipe-file '" + pipeFilename + "' needed for the install-action of the package doesn't exist!");
			}

			var pipe = await pipeEngine.BuildPipeFromYamlAsync(pipeFile.Data);
			// Validation receives the same parameter list and filesystem map that RunPackageAsync
			// passes for an actual run.
			var pipeValidationResult = await pipeEngine.ValidatePipeAsync(pipe, parameters, filesystems);

			// LicenseConsentNeeded reads manifest.License, so a manifest without a license block
			// throws here.
			return new PackageValidationResult()
			{
				LicenseConsentNeeded = manifest.License.ConsentNeeded,
				PipeValidationResults = new List<PipeValidationResult>() { pipeValidationResult }
			};
		}

		/// <summary>
		/// Installs a stored package by executing its install pipe with the given parameters.
		/// Throws NotExistsException for an unknown id, and every step up to BuildPipeFromYamlAsync
		/// matches ValidatePackageAsync.
		/// </summary>
		public async Task RunPackageAsync(int packageId, List<ParameterValue> parameters, CancellationToken cancellationToken)
		{
			var package = await this.domainContext.Packages.FirstOrDefaultAsync(p => p.PackageId.Equals(packageId));
			if (package == null)
			{
				throw new NotExistsException($"A package with PackageId={packageId} doesn't exist!");
			}

			MemoryStream zipStream = new MemoryStream(package.PackageData);
			var zip = new ZipArchive(zipStream);
			var manifest = await ExtractManifestAsync(zip);

			var allFiles = await PackageService.ExtractAllFilesFromZipAsync(zip);
			MemoryFilesystem packageFilesystem = new MemoryFilesystem();
			foreach (var file in allFiles)
			{
				await packageFilesystem.AddFileAsync(new File() { Name = file.Key, Data = file.Value });
			}

			Dictionary<string, IFilesystem> filesystems = new Dictionary<string, IFilesystem>(StringComparer.InvariantCultureIgnoreCase);
			filesystems.Add("package", packageFilesystem);

			var installAction = manifest.Actions.FirstOrDefault(ac => ac.Action.Equals("install", StringComparison.InvariantCultureIgnoreCase));
			if (installAction == null)
			{
				throw new Exception("Couldn't find an install-action in the package-manifest! Can't install a package without that install-action.");
			}

			var pipeFilename = installAction.Pipe;
			if (pipeFilename.StartsWith("package://"))
			{
				pipeFilename = pipeFilename.Substring(10);
			}

			File pipeFile = null;
			try
			{
				pipeFile = await packageFilesystem.GetFileAsync(pipeFilename);
			}
			catch (FileNotFoundException)
			{
				throw new Exception("The pipe-file '" + pipeFilename + "' needed for the install-action of the package doesn't exist!");
			}

			var pipe = await pipeEngine.BuildPipeFromYamlAsync(pipeFile.Data);
			// The pipe runs with the unpacked archive available as the "package" filesystem; the
			// install is finished when this await completes.
			await pipeEngine.RunPipeAsync(pipe, parameters, filesystems);
		}
	}
}
