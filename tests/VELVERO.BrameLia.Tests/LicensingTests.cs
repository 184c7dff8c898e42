/*
 * Checks that a freshly started host, pointed at a temporary web root that already holds a
 * hand-built license file, comes up unlicensed: no license is loaded, no edition or feature is
 * granted and the license server is reported offline. forgedLicense builds the license both for
 * that file and for a direct add, which must throw, and deleting its id afterwards must report
 * that it does not exist.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Licensing.Keygen;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Builds a license whose validation and entitlements responses wrap one hand-written
        /// response object. None of it comes from a license server, so the test expects its
        /// signature check to fail.
        /// </summary>
        private static LicenseInfo forgedLicense()
        {
            var response = new ApiResponse
            {
                Response = JObject.Parse("{\"data\": {\"id\": \"lic-1\", \"attributes\": {\"expiry\": \"2099-01-01T00:00:00Z\", \"suspended\": false}}, \"meta\": {\"constant\": \"VALID\"}}"),
                ResponseRaw = "{}",
                Host = "127.0.0.1",
                RequestTarget = "post /licenses",
                KeyId = "key",
                Algorithm = "ed25519",
                Signature = Convert.ToBase64String(new byte[64]),
                Headers = "(request-target) host date digest",
                Digest = "sha-256=x",
                Date = DateTime.UtcNow,
                DateRaw = "now"
            };
            return new LicenseInfo
            {
                LicenseId = "lic-1",
                LicenseKey = "key/forged",
                ValidationResponse = new LicenseKeyValidationResponse(response),
                EntitlementsResponse = new LicenseEntitlementsResponse(response)
            };
        }

        [Fact]
        public async Task TheStartIsNeverLicensedAndRefusesLicencesWhoseSignaturesFail()
        {
            // The file is placed in the Licenses folder of the web root passed with --webroot, so
            // startup can see it. The assertion below confirms that this web root is the one the
            // host uses.
            var webRoot = Directory.CreateTempSubdirectory("bramelia-webroot-").FullName;
            Directory.CreateDirectory(Path.Combine(webRoot, "Licenses"));
            File.WriteAllText(Path.Combine(webRoot, "Licenses", "lic-1.lic"), JsonConvert.SerializeObject(forgedLicense()));
            using var host = new StartHost(null, "--webroot=" + webRoot);
            var licensingContext = host.Resolve<ILicensingContext>();

            Assert.Equal(webRoot, host.Resolve<VELVERO.BrameLia.Common.Environment.IEnvironmentInfo>().WebRoot.TrimEnd('/'));
            Assert.Empty(licensingContext.Licenses);
            Assert.False(licensingContext.IsLicensed);
            Assert.Equal(Edition.None, licensingContext.MaxEdition);
            Assert.False(licensingContext.IsFeatureAvailable(Feature.IssueTracking));
            Assert.Equal(LicenseServerStatus.Offline, licensingContext.LicenseServerStatus);

            await Assert.ThrowsAnyAsync<Exception>(() => licensingContext.AddOrUpdateLicenseAsync(forgedLicense()));
            await Assert.ThrowsAsync<NotExistsException>(() => licensingContext.DeleteLicenseAsync("lic-1"));
            Assert.False(licensingContext.IsLicensed);
            Directory.Delete(webRoot, true);
        }
    }
}
