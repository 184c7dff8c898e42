/*
 * Declares the licensing contract: server status, all and valid license lists, an overall licensed
 * flag, the highest edition, and feature checks, with async load, reload, add-or-update and delete
 * by string id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    public interface ILicensingContext
    {
        LicenseServerStatus LicenseServerStatus { get; }
        List<LicenseInfo> Licenses { get; }
        List<LicenseInfo> ValidLicenses { get; }
        bool IsLicensed { get; }
        /// <summary>
        /// Load and reload both take an optional cancellation token that defaults to none.
        /// </summary>
        Task LoadAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task ReloadAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<LicenseInfo> AddOrUpdateLicenseAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteLicenseAsync(string licenseId, CancellationToken cancellationToken = default(CancellationToken));
        Edition MaxEdition { get; }
        List<Feature> AvailableFeatures { get; }
        bool IsFeatureAvailable(Feature feature);
    }
}
