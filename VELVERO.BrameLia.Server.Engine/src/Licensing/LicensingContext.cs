/*
 * Holds the licenses read from a Licenses folder under the web root and derives licensing state
 * from them. Loading reads each .lic file and parses the ones holding JSON. When the license
 * server is online, it validates the key and fetches entitlements; when offline, it accepts only
 * cached responses that are present and valid. Each accepted license is rewritten to a file named
 * after its id. Edition and feature set are computed lazily from valid licenses and recomputed
 * after each load, add or delete. Server status is cached for five minutes and can be fixed by
 * configuration.
 */
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Common.Environment;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing.Keygen;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    public class LicensingContext : ILicensingContext
    {
        /// <summary>
        /// Guards innerLicenses. Code that holds both locks takes loadingLockObject first, as
        /// LoadAsync and ReloadAsync do.
        /// </summary>
        private readonly object innerLicensesLockObject = new object();
        private readonly List<LicenseInfo> innerLicenses = new List<LicenseInfo>();

        private readonly ILogger logger;
        private readonly IKeygenClient keygenClient;
        /// <summary>
        /// Upper-cased ONLINE or OFFLINE from configuration, or null when the setting is absent;
        /// the constructor rejects any other value.
        /// </summary>
        private readonly string modeOverwrite;
        private const string licenseFileExtension = "lic";

        /// <summary>
        /// Set to true only after a full load; while it is false, checkLoaded triggers LoadAsync.
        /// </summary>
        private bool loaded;
        private string licensesFolder;
        /// <summary>
        /// Time of the last status decision; null forces a fresh decision on the next
        /// LicenseServerStatus read.
        /// </summary>
        private DateTime? lastConnectivityCheck;
        public LicenseServerStatus? licenseServerStatus;
        /// <summary>
        /// Replaced by resetLazys, so the next MaxEdition or AvailableFeatures read recomputes from
        /// the current list.
        /// </summary>
        private Lazy<Edition> maxEditionLazy;
        private Lazy<List<Feature>> availableFeaturesLazy;

        private object loadingLockObject = new object();
        private object connectivityCheckLock = new object();
        public LicensingContext(ILogger logger, IConfigurationRoot configuration, IEnvironmentInfo environmentInfo, IKeygenClient keygenClient)
        {
            this.logger = logger;
            this.keygenClient = keygenClient;

            // The comparison ignores case because the value is upper-cased; for example, "online"
            // becomes ONLINE and is accepted.
            if (configuration["Licensing:ModeOverwrite"] != null)
            {
                modeOverwrite = configuration["Licensing:ModeOverwrite"].ToUpper();
                if (modeOverwrite != "OFFLINE" && modeOverwrite != "ONLINE")
                {
                    throw new ApplicationException($"The Licensing:ModeOverwite setting of '{modeOverwrite}' is invalid!");
                }
            }

            // Creates the Licenses folder when it is missing, so the file scan during loading
            // finds it.
            setupLicensesFolder(logger, environmentInfo);
        }

        public List<LicenseInfo> Licenses
        {
            get
            {
                lock (innerLicensesLockObject)
                {
                    return innerLicenses;
                }
            }
        }

        public List<LicenseInfo> ValidLicenses
        {
            get
            {
                if (Licenses != null)
                {
                    // Filters out null entries and any license whose Status is not Valid. It
                    // returns a new list, so callers cannot change the stored list through it.
                    return Licenses.Where(lic => lic != null && lic.Status == LicenseStatus.Valid).ToList();
                }
                else
                {
                    return new List<LicenseInfo>();
                }
            }
        }

        private void setupLicensesFolder(ILogger logger, IEnvironmentInfo environmentInfo)
        {
            licensesFolder = Path.Combine(environmentInfo.WebRoot, "Licenses");
            logger.Verbose("Using LicensesPath: {licensesPath}", licensesFolder);
            if (!Directory.Exists(licensesFolder))
            {
                logger.Information("Creating licenses folder because it doesn't exist! {licensesPath}", licensesFolder);
                Directory.CreateDirectory(licensesFolder);
            }
        }

        public Task LoadAsync(CancellationToken cancellationToken = default)
        {
            // Runs the load on a thread-pool thread, which then blocks on the file loading.
            return Task.Run(() =>
            {
                lock (loadingLockObject)
                {
                    // Returns at once when a load already finished. A caller that waited on the
                    // lock during another load sees loaded as true and skips loading.
                    if (loaded)
                    {
                        return;
                    }

                    lock (innerLicensesLockObject)
                    {
                        loaded = false;

                        innerLicenses.Clear();
                        loadAllLicenseKeyFilesAsync(cancellationToken).Wait();
                        // Called after the list is rebuilt, so derived values come from the new
                        // licenses.
                        resetLazys();

                        loaded = true;
                    }
                }
            });
        }

        public Task ReloadAsync(CancellationToken cancellationToken = default)
        {
            // Same as LoadAsync but without the loaded check, so it always rebuilds the list from
            // the files; ReloadLicensesJob calls this.
            return Task.Run(() =>
            {
                lock (loadingLockObject)
                {
                    lock (innerLicensesLockObject)
                    {
                        loaded = false;

                        innerLicenses.Clear();
                        loadAllLicenseKeyFilesAsync(cancellationToken).Wait();
                        resetLazys();

                        loaded = true;
                    }
                }
            });
        }

        /// <summary>
        /// Replaces both Lazy wrappers instead of clearing them, because a Lazy keeps its first
        /// value; the new wrappers compute on first access.
        /// </summary>
        private void resetLazys()
        {
            maxEditionLazy = new Lazy<Edition>(getMaxEdition);
            availableFeaturesLazy = new Lazy<List<Feature>>(getAvailableFeatures);
            // Forces the next LicenseServerStatus read to decide again instead of using the
            // five-minute cache.
            lastConnectivityCheck = null;
        }

        /// <summary>
        /// Loads on first use; IsLicensed, MaxEdition and AvailableFeatures call this before
        /// reading licenses.
        /// </summary>
        private void checkLoaded()
        {
            if (!loaded)
            {
                LoadAsync().Wait();
            }
        }

        private async Task loadAllLicenseKeyFilesAsync(CancellationToken cancellationToken = default)
        {
            logger.Information("Loading license keys.");

            // Only files with the lic extension directly in the folder are read; GetFiles without
            // a search option does not look in subfolders.
            foreach (string file in Directory.GetFiles(licensesFolder, $"*.{licenseFileExtension}"))
            {
                string json = string.Empty;
                try
                {
                    json = File.ReadAllText(file);
                }
                catch (Exception e)
                {
                    // A read failure is only logged, and the loop goes on.
                    logger.Error(e, "An exception occured while reading the file '{file}'.", file);
                }

                // Files whose content is not JSON are skipped without a log entry.
                if (json.IsJson())
                {
                    logger.Information("Loading License-Key '{file}'.", file);
                    try
                    {
                        // DateParseHandling.None keeps date-like strings as strings instead of
                        // converting them to dates.
                        LicenseInfo licenseInfo = JsonConvert.DeserializeObject<LicenseInfo>(json, new JsonSerializerSettings
                        {
                            DateFormatHandling = DateFormatHandling.IsoDateFormat,
                            DateParseHandling = DateParseHandling.None
                        }
                        );

                        // Validation runs before the license is added, so a license that fails is
                        // logged and left out while the remaining files still load.
                        await loadLicenseInfoAsync(licenseInfo, cancellationToken);

                        innerLicenses.Add(licenseInfo);

                        logger.Verbose("License-File '{licenseFile}' loaded.", file);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An exception occured while loading the license-key '{file}'.", file);
                    }
                }
            }
            logger.Information("{licenseKeysCount} License Key(s) loaded.", innerLicenses.Count);
        }

        private async Task loadLicenseInfoAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default)
        {
            try
            {
                // Reading LicenseServerStatus may run a blocking availability check, at most once
                // every five minutes.
                if (LicenseServerStatus == LicenseServerStatus.Online)
                {
                    logger.Verbose("Starting to validate license");
                    licenseInfo.ValidationResponse = await keygenClient.ValidateLicenseKeyAsync(licenseInfo.LicenseKey, "00000000-0000-0000-0000-000000000000", null, cancellationToken);
                    logger.Verbose("License validated");

                    // after successful validation of the license key allways take the id from the validation instead of the license file
                    // because there is no consistency validation of the license file
                    logger.Verbose("Overwriting LicenseId");
                    // The id comes from the response's data.id path, and the file is then saved
                    // under that id, so the file name follows the server's id.
                    licenseInfo.LicenseId = licenseInfo.ValidationResponse.Response["data"]["id"].ToString();
                    logger.Verbose("LicenseId overwritten");

                    logger.Verbose("Getting license entitlements");
                    // Entitlements are fetched with the id just taken from the validation,
                    // together with the license's AuthToken.
                    licenseInfo.EntitlementsResponse = await keygenClient.GetEntitlementsAsync(licenseInfo.LicenseId, licenseInfo.AuthToken, cancellationToken);
                    logger.Verbose("License entitlements got");

                    logger.Verbose("Storing License Info");
                    // Writes the fresh responses to disk, so a later offline load can use them as
                    // its cached copy.
                    await storeLicenseInfoAsync(licenseInfo);
                    logger.Verbose("License Info stored");
                }
                else
                {
                    List<string> missingResponses = new List<string>();
                    // Offline, nothing can be fetched, so both responses must already be present
                    // in the license data.
                    if (licenseInfo.ValidationResponse == null) { missingResponses.Add("ValidationResponse"); }
                    if (licenseInfo.EntitlementsResponse == null) { missingResponses.Add("EntitlementsResponse"); }

                    if (missingResponses.Count > 0)
                    {
                        string message = "The cached license file is incomplete. The following attributes are missing: " + String.Join(", ", missingResponses.ToArray());
                        logger.Error(message);
                        throw new ApplicationException(message);
                    }

                    List<string> invalidResponses = new List<string>();
                    // Each response's IsValid is checked. The message names every failing
                    // response; for example, it names only EntitlementsResponse when just that one
                    // fails.
                    if (!licenseInfo.ValidationResponse.IsValid) { invalidResponses.Add("ValidationResponse"); }
                    if (!licenseInfo.EntitlementsResponse.IsValid) { invalidResponses.Add("EntitlementsResponse"); }

                    if (invalidResponses.Count > 0)
                    {
                        string message = "The cached license file contains invalid responses. The following responses are invalid or their signature is invalid: " + String.Join(", ", invalidResponses.ToArray());
                        logger.Error(message);
                        throw new ApplicationException(message);
                    }

                    // Takes the id from the cached validation response, as the online path does,
                    // then rewrites the file under that id.
                    licenseInfo.LicenseId = licenseInfo.ValidationResponse.Response["data"]["id"].ToString();
                    await storeLicenseInfoAsync(licenseInfo);
                }
            }
            catch (Exception e)
            {
                // Every failure, online or offline, is wrapped with the license id known at that
                // point, which may still be the id read from the file.
                throw new Exception($"Couldn't load the license '{licenseInfo.LicenseId}'. The license file may be corrupt or the license validation failed. Please contact support if the problem persists.", e);
            }
        }

        private Task storeLicenseInfoAsync(LicenseInfo licenseInfo)
        {
            try
            {
                logger.Verbose("Storing license info");
                // Writes camel-case JSON with ISO dates and leaves out null properties.
                JsonSerializer serializer = new JsonSerializer();
                serializer.Converters.Add(new IsoDateTimeConverter());
                serializer.NullValueHandling = NullValueHandling.Ignore;
                serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
                serializer.DateFormatHandling = DateFormatHandling.IsoDateFormat;
                // Passing false means overwrite, so an existing file for the same id is replaced.
                // A license loaded from a differently named file gets a second file under its id.
                using (StreamWriter sw = new StreamWriter(Path.Combine(licensesFolder, $"{licenseInfo.LicenseId}.{licenseFileExtension}"), false))
                {
                    using (JsonWriter writer = new JsonTextWriter(sw))
                    {
                        serializer.Serialize(writer, licenseInfo);
                    }
                }
                logger.Verbose("License info stored.");
                return Task.FromResult(0);
            }
            catch (Exception e)
            {
                throw new Exception("An exception occured while storing license info!", e);
            }
        }

        /// <summary>
        /// Validates and saves the license the same way loading does. It then adds the license, or
        /// replaces the entry whose id matches ignoring case, and resets the derived values.
        /// </summary>
        public async Task<LicenseInfo> AddOrUpdateLicenseAsync(LicenseInfo licenseInfo, CancellationToken cancellationToken = default)
        {
            logger.Information("Adding or updating license key.");
            try
            {
                await loadLicenseInfoAsync(licenseInfo, cancellationToken);

                // Ids that differ only in case count as the same license.
                LicenseInfo existingLicenseInfo = Licenses.FirstOrDefault(l => l.LicenseId.Equals(licenseInfo.LicenseId, StringComparison.InvariantCultureIgnoreCase));

                if (existingLicenseInfo == null)
                {
                    logger.Verbose("Adding new license '{LicenseId}'.", licenseInfo.LicenseId);
                    lock (innerLicensesLockObject)
                    {
                        innerLicenses.Add(licenseInfo);
                    }
                }
                else
                {
                    logger.Verbose("Replacing existing license '{LicenseId}'.", licenseInfo.LicenseId);
                    lock (innerLicensesLockObject)
                    {
                        innerLicenses.Remove(existingLicenseInfo);
                        innerLicenses.Add(licenseInfo);
                    }
                }

                resetLazys();

                return licenseInfo;
            }
            catch (Exception ex)
            {
                string message = $"An error occured while adding a license key!";
                logger.Error(ex, message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Removes the license from memory first, then deletes its file. A missing file is not an
        /// error, but an unknown id throws NotExistsException.
        /// </summary>
        public Task DeleteLicenseAsync(string licenseId, CancellationToken cancellationToken = default)
        {
            logger.Verbose("Deleting license '{LicenseId}'.", licenseId);
            LicenseInfo licenseInfo = Licenses.FirstOrDefault(l => l.LicenseId.Equals(licenseId, StringComparison.InvariantCultureIgnoreCase));

            if (licenseInfo == null)
            {
                throw new NotExistsException();
            }

            lock (innerLicensesLockObject)
            {
                innerLicenses.Remove(licenseInfo);
            }

            resetLazys();

            string licenseFileName = Path.Combine(licensesFolder, $"{licenseId}.{licenseFileExtension}");
            if (File.Exists(licenseFileName))
            {
                logger.Verbose("Deleting license file '{LicenseFileName}'.", licenseFileName);
                File.Delete(licenseFileName);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Decides whether the license server is used. A configured override wins; otherwise a
        /// blocking availability check runs. The decision is kept for five minutes.
        /// </summary>
        public LicenseServerStatus LicenseServerStatus
        {
            get
            {
                lock (connectivityCheckLock)
                {
                    // For example, a decision made at 10:00 is reused for reads before 10:05, and
                    // a read at 10:05 or later decides again.
                    if (lastConnectivityCheck == null || lastConnectivityCheck.Value.AddMinutes(5) <= DateTime.Now)
                    {
                        bool modeIsSet = false;
                        if (!string.IsNullOrWhiteSpace(modeOverwrite))
                        {
                            if (modeOverwrite == "OFFLINE")
                            {
                                licenseServerStatus = LicenseServerStatus.Offline;
                                modeIsSet = true;
                            }
                            else if (modeOverwrite == "ONLINE")
                            {
                                licenseServerStatus = LicenseServerStatus.Online;
                                modeIsSet = true;
                            }
                        }

                        if (!modeIsSet)
                        {
                            bool available = keygenClient.CheckLicenseServerAvailabilityAsync().Result;
                            licenseServerStatus = available ? LicenseServerStatus.Online : LicenseServerStatus.Offline;
                        }

                        // Set even when an override decided, so the override branch also runs at
                        // most once every five minutes.
                        lastConnectivityCheck = DateTime.Now;
                    }

                    // Always has a value here, because the first read finds lastConnectivityCheck
                    // null and sets the status.
                    return licenseServerStatus.Value;
                }
            }
        }

        /// <summary>
        /// True when at least one loaded license has status Valid; loads first if needed.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                checkLoaded();
                return ValidLicenses.Count > 0;
            }
        }

        /// <summary>
        /// A license's edition is the last match in the order Lite, Launch, Scale, Corporate, so a
        /// license with both Lite and Scale counts as Scale. The result is the highest enum value
        /// across valid licenses, or Edition.None when no license carries an edition entitlement.
        /// </summary>
        private Edition getMaxEdition()
        {
            checkLoaded();
            Edition maxEdition = Edition.None;
            foreach (LicenseInfo licenseInfo in ValidLicenses)
            {
                Edition currentEdition = Edition.None;
                if (licenseInfo.Entitlements.Exists(e => e.Code.Equals("BE_EDITION_LITE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    currentEdition = Edition.Lite;
                }

                if (licenseInfo.Entitlements.Exists(e => e.Code.Equals("BE_EDITION_LAUNCH", StringComparison.InvariantCultureIgnoreCase)))
                {
                    currentEdition = Edition.Launch;
                }

                if (licenseInfo.Entitlements.Exists(e => e.Code.Equals("BE_EDITION_SCALE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    currentEdition = Edition.Scale;
                }

                if (licenseInfo.Entitlements.Exists(e => e.Code.Equals("BE_EDITION_CORPORATE", StringComparison.InvariantCultureIgnoreCase)))
                {
                    currentEdition = Edition.Corporate;
                }

                if (currentEdition > maxEdition)
                {
                    maxEdition = currentEdition;
                }
            }

            return maxEdition;
        }

        public Edition MaxEdition { get { checkLoaded(); return maxEditionLazy.Value; } }

        /// <summary>
        /// Builds the union of features across valid licenses in first-seen order. Except also
        /// drops duplicates within one license; for example, [A, A, B] then [B, C] gives [A, B, C].
        /// </summary>
        private List<Feature> getAvailableFeatures()
        {
            checkLoaded();
            List<Feature> features = new List<Feature>();
            foreach (LicenseInfo licenseInfo in ValidLicenses)
            {
                var additionalFeatures = licenseInfo.Features.Except(features).ToList();
                features.AddRange(additionalFeatures);
            }

            return features;
        }
        public List<Feature> AvailableFeatures { get { checkLoaded(); return availableFeaturesLazy.Value; } }

        /// <summary>
        /// Checks membership with Feature equality against the cached list.
        /// </summary>
        public bool IsFeatureAvailable(Feature feature)
        {
            return AvailableFeatures.Contains(feature);
        }
    }
}
