using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Licensing;

namespace VELVERO.BrameLia.Tests
{
    /// <summary>
    /// Test-only licensing context (never part of the product): reports a valid licence with the given features, so
    /// that tests begin behind the licence checks. Registered over the real one in a test's container.
    /// </summary>
    public class TestLicensingContext : ILicensingContext
    {
        public TestLicensingContext(params Feature[] features)
        {
            AvailableFeatures = new List<Feature>(features);
        }

        public LicenseServerStatus LicenseServerStatus => LicenseServerStatus.Offline;
        public List<LicenseInfo> Licenses { get; } = new List<LicenseInfo>();
        public List<LicenseInfo> ValidLicenses { get; } = new List<LicenseInfo>();
        public bool IsLicensed => true;
        public Edition MaxEdition => Edition.Corporate;
        public List<Feature> AvailableFeatures { get; }
        public bool IsFeatureAvailable(Feature feature) => AvailableFeatures.Contains(feature);
        public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ReloadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<LicenseInfo> AddOrUpdateLicenseAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteLicenseAsync(string licenseId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
