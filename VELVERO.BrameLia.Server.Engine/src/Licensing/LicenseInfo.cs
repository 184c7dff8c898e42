/*
 * Wraps a stored license record and derives the licensee details, edition, supported version
 * range, feature list, expiry and status from the two cached service responses it holds. Only the
 * six settable properties are serialized. Every [JsonIgnore] member is recomputed on each read, so
 * replacing ValidationResponse or EntitlementsResponse changes all derived values at once.
 * Edition, version and feature getters scan entitlement codes, while the licensee, expiry and
 * status getters walk the validation JSON under data/attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VELVERO.BrameLia.Server.Engine.Licensing.Keygen;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    public class LicenseInfo
    {
        public LicenseInfo()
        {
        }

        /// <summary>
        /// Stored values only; none of the derived members below read these strings, only the two
        /// response properties.
        /// </summary>
        public string LicenseId { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public string AuthToken { get; set; }
        public LicenseKeyValidationResponse ValidationResponse { get; set; }
        public LicenseEntitlementsResponse EntitlementsResponse { get; set; }

        /// <summary>
        /// Null when EntitlementsResponse is null; the edition, version and feature getters
        /// enumerate this list directly.
        /// </summary>
        [JsonIgnore]
        public List<Entitlement> Entitlements => EntitlementsResponse?.Entitlements;

        /// <summary>
        /// Each licensee getter reads one key from data/attributes/metadata and yields null when
        /// attributes, metadata or that key is absent.
        /// </summary>
        [JsonIgnore]
        public string LicenseeName => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeName"]?.ToString();

        [JsonIgnore]
        public string LicenseeAddressline1 => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeAddressline1"]?.ToString();

        [JsonIgnore]
        public string LicenseeAddressline2 => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeAddressline2"]?.ToString();

        [JsonIgnore]
        public string LicenseeAddressline3 => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeAddressline3"]?.ToString();

        [JsonIgnore]
        public string LicenseeCity => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeCity"]?.ToString();

        [JsonIgnore]
        public string LicenseeZip => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeZip"]?.ToString();

        [JsonIgnore]
        public string LicenseeCountry => ValidationResponse?.Response["data"]["attributes"]?["metadata"]?["licenseeCountry"]?.ToString();

        [JsonIgnore]
        public string ProductEditionIdentifier {
            // Codes are matched case-insensitively in a fixed order, so when several edition
            // entitlements exist the first in this order wins: a license holding both
            // BE_EDITION_SCALE and BE_EDITION_LAUNCH reports BE_EDITION_LAUNCH.
            get
            {
                if (Entitlements.Any(e => e.Code.Equals("BE_EDITION_LITE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return "BE_EDITION_LITE";
                }
                else if (Entitlements.Any(e => e.Code.Equals("BE_EDITION_LAUNCH", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return "BE_EDITION_LAUNCH";
                }
                else if (Entitlements.Any(e => e.Code.Equals("BE_EDITION_SCALE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return "BE_EDITION_SCALE";
                }
                else if (Entitlements.Any(e => e.Code.Equals("BE_EDITION_CORPORATE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return "BE_EDITION_CORPORATE";
                }
                else
                {
                    // With no edition entitlement the getter throws instead of returning null, so
                    // callers must expect an exception here.
                    throw new Exception("Couldn't find a product-edition entitlement!");
                }
            }
        }

        [JsonIgnore]
        public Version MinVersion
        {
            get {
                // A BE_V2 entitlement bounds the license to major version 2; without it both
                // MinVersion and MaxVersion are null.
                if (Entitlements.Any(e => e.Code.Equals("BE_V2", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return new Version(2, 0, 0, 0);
                }

                return null;
            }
        }

        [JsonIgnore]
        public Version MaxVersion
        {
            get {
                if (Entitlements.Any(e => e.Code.Equals("BE_V2", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return new Version(2, int.MaxValue, int.MaxValue, int.MaxValue);
                }

                return null;
            }
        }

        [JsonIgnore]
        public List<Feature> Features
        {
            get {
                // Collected without duplicates, in order of first appearance across the
                // entitlements.
                var features = new List<Feature>();

                foreach (var e in Entitlements)
                {
                    var fs = new List<Feature>();
                    // Unlike the edition check, this switch is case-sensitive, and unlisted codes
                    // contribute nothing.
                    switch (e.Code)
                    {
                        case "BE_EDITION_DTA":
                        {
                            fs.Add(Feature.Data);
                            break;
                        }
                        case "BE_EDITION_DQM":
                        {
                            fs.Add(Feature.Design);
                            break;
                        }
                        case "BE_CONCURRENT_USERS":
                        {
                            fs.Add(Feature.Concurrency);
                            break;
                        }
                        case "BE_ISSUETRACKING":
                        {
                            fs.Add(Feature.IssueTracking);
                            break;
                        }
                        case "BE_TESTRULES":
                        {
                            fs.Add(Feature.TestCaseRuleAssignment);
                            break;
                        }
                        case "BE_LIVEDATA":
                        {
                            fs.Add(Feature.LiveData);
                            break;
                        }
                        case "BE_ALERTING":
                        {
                            fs.Add(Feature.Alerting);
                            break;
                        }
                        case "BE_INT_BASIC":
                        {
                            fs.Add(Feature.BasicIntegrations);
                            break;
                        }
                        case "BE_INT_ADV":
                        {
                            // Higher integration and dashboard tiers also grant every lower tier
                            // of the same kind.
                            fs.Add(Feature.AdvancedIntegrations);
                            fs.Add(Feature.BasicIntegrations);
                            break;
                        }
                        case "BE_INT_PREM":
                        {
                            fs.Add(Feature.PremiumIntegrations);
                            fs.Add(Feature.AdvancedIntegrations);
                            fs.Add(Feature.BasicIntegrations);
                            break;
                        }
                        case "BE_DS_BASIC":
                        {
                            fs.Add(Feature.BasicDashboards);
                            break;
                        }
                        case "BE_DS_ADV":
                        {
                            fs.Add(Feature.AdvancedDashboards);
                            fs.Add(Feature.BasicDashboards);
                            break;
                        }
                        case "BE_DS_PREM":
                        {
                            fs.Add(Feature.PremiumDashboards);
                            fs.Add(Feature.AdvancedDashboards);
                            fs.Add(Feature.BasicDashboards);
                            break;
                        }
                    }

                    // Except drops features already collected, as well as repeats within fs:
                    // BE_INT_ADV then BE_INT_PREM gives AdvancedIntegrations and
                    // BasicIntegrations, then appends only PremiumIntegrations.
                    fs = fs.Except(features).ToList();
                    features.AddRange(fs);
                }

                return features;
            }
        }

        /// <summary>
        /// Always DateTime.MinValue; no start date is read from the responses.
        /// </summary>
        [JsonIgnore]
        public DateTime StartDateTime => DateTime.MinValue;

        /// <summary>
        /// Parses data/attributes/expiry with the invariant culture; RoundtripKind keeps the kind
        /// the string states, so a value ending in Z becomes a UTC DateTime.
        /// </summary>
        [JsonIgnore]
        public DateTime ExpirationDateTime => DateTime.Parse(ValidationResponse.Response["data"]?["attributes"]?["expiry"].ToString(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);

        /// <summary>
        /// The suspended flag is checked first and outranks expiry, so a suspended license past its
        /// expiry reports Suspended. Otherwise local now must be strictly later than the expiry for
        /// Expired, so an exact match is still Valid.
        /// </summary>
        [JsonIgnore]
        public LicenseStatus Status => (bool) ValidationResponse.Response["data"]["attributes"]["suspended"]
                ? LicenseStatus.Suspended
                : (DateTime.Now > ExpirationDateTime
                    ? LicenseStatus.Expired
                    : LicenseStatus.Valid);
    }
}
