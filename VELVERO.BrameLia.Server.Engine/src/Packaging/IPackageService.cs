/*
 * Declares package handling: listing packages, fetching one by int id, importing from an in-memory
 * zip, reading a package's license file, and validating or running a package with parameter
 * values.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Filesystem;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model.V200;

// ReSharper disable once RedundantNameQualifier

namespace VELVERO.BrameLia.Server.Engine.Packaging
{
    public interface IPackageService
    {
        /// <summary>
        /// Names are fully qualified because, inside Packaging, a bare Package resolves to the
        /// Packaging.Package namespace.
        /// </summary>
        Task<List<VELVERO.BrameLia.Server.Domain.Package>> GetAllPackagesAsync();
        Task<VELVERO.BrameLia.Server.Domain.Package> GetPackageByIdAsync(int packageId);
        Task<VELVERO.BrameLia.Server.Domain.Package> ImportPackageAsync(MemoryStream zipContent);
        /// <summary>
        /// File is qualified as well, since System.IO also defines a File type.
        /// </summary>
        Task<VELVERO.BrameLia.Pipes.Filesystem.File> GetLicenseAsync(int packageId);
        Task<VELVERO.BrameLia.Server.Engine.Packaging.Validation.PackageValidationResult> ValidatePackageAsync(int packageId, List<ParameterValue> parameters, CancellationToken cancellationToken);
        Task RunPackageAsync(int packageId, List<ParameterValue> parameters, CancellationToken cancellationToken);
    }
}
