/*
 * Declares an asynchronous license-server client that checks reachability, validates a license key
 * (optionally for a product and device fingerprint), and fetches a license's entitlements using an
 * auth token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public interface IKeygenClient
    {
        Task<bool> CheckLicenseServerAvailabilityAsync(CancellationToken cancellationToken = default);

        Task<LicenseKeyValidationResponse> ValidateLicenseKeyAsync(string licenseKey, string productId = null, string deviceFingerprint = null, CancellationToken cancellationToken = default);

        Task<LicenseEntitlementsResponse> GetEntitlementsAsync(string licenseId, string authToken, CancellationToken cancellationToken = default);
    }
}
