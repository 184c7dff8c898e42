  /*
   * Talks to a JSON:API license server through RestSharp. It checks that the server is reachable,
   * validates license keys online or offline, validates licenses by id, activates machines and
   * fetches entitlements. Account-scoped calls post to paths relative to apiUrl through one shared
   * RestClient and parse the body with date parsing turned off. Any "errors" array becomes an
   * ApplicationException. For key validation and entitlements, the client also rebuilds an
   * ApiResponse from the signature headers and requires IsValid before returning.
   * ReadLicenseKeyAsync works offline: it checks a signed key against an embedded Ed25519 public
   * key and returns the key's decoded JSON payload.
   */
  using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NSec.Cryptography;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceId;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LowLevelDesign.Hexify;

#pragma warning disable 1591

// ReSharper disable CheckNamespace
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo
// ReSharper disable CommentTypo
// ReSharper disable InconsistentNaming

namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public class KeygenClient : IKeygenClient
    {
        /// <summary>
        /// Relative request paths are resolved against this base address. Its Host also becomes the
        /// host line of the signed text when responses are checked.
        /// </summary>
        private readonly Uri apiUrl = new Uri("https://api.keygen.sh/v1/accounts/YOUR-KEYGEN-ACCOUNT-ID");
        private readonly ILogger logger;

        /// <summary>
        /// Shared by all account-scoped calls. BuildApiResponse also uses it to rebuild the exact
        /// request URI that the server signed.
        /// </summary>
        private readonly RestClient restClient;

        public KeygenClient(ILogger logger)
        {
            this.logger = logger;
            restClient = new RestClient(apiUrl);
        }

        /// <summary>
        /// Uses a separate client on the API root, because the ping path is not under the account
        /// URL. Any status other than 200 OK yields false rather than an exception.
        /// </summary>
        public async Task<bool> CheckLicenseServerAvailabilityAsync (CancellationToken cancellationToken = default)
        {
            logger.Verbose("Checking license server availability.");

            var client = new RestClient("https://api.keygen.sh");
            var request = new RestRequest("/v1/ping", Method.GET);
            var response = await client.ExecuteAsync(request, cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                logger.Information("License server available.");
                return true;
            }
            else
            {
                logger.Information("License server not available. Http-Status: {StatusCode} - {StatusDescription}", response.StatusCode, response.StatusDescription);
                return false;
            }
        }

        public async Task<LicenseKeyValidationResponse> ValidateLicenseKeyAsync(string licenseKey, string productId = null, string deviceFingerprint = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("Validating license key.");

            // The validate-key action takes the key itself in meta.key. Fingerprint and product
            // narrow the validation scope and may be left null.
            var request = new RestRequest("licenses/actions/validate-key", Method.POST);
            request.AddHeader("Content-Type", "application/vnd.api+json");
            request.AddHeader("Accept", "application/vnd.api+json");
            request.AddJsonBody(new
            {
                meta = new
                {
                    key = licenseKey,
                    scope = new
                    {
                        fingerprint = deviceFingerprint,
                        product = productId
                    }
                }
            });

            logger.Verbose("Sending license validation request");
            var response = await restClient.ExecuteAsync(request);
            logger.Verbose($"Received license validation response {response.StatusCode}");


            logger.Verbose("Starting to parse response");
            // DateParseHandling.None keeps timestamps as the strings the server sent instead of
            // turning them into DateTime values.
            JToken jResponse = null;
            using (var stringReader = new StringReader(response.Content))
            using (var jsonReader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
            {
                jResponse = JToken.ReadFrom(jsonReader);
            }
            logger.Verbose("Response parsed");

            logger.Verbose("Starting to handle errors");
            // The errors array is checked before the signature. An error reply throws with every
            // title, code and detail and never reaches signature checking.
            if (jResponse["errors"] != null)
            {
                var message = BuildApiErrorMessage(response, jResponse);
                logger.Error(message);
                throw new ApplicationException(message);
            }
            logger.Verbose("Errors handled");

            logger.Verbose("Building typed API response");
            var apiResponse = BuildApiResponse(request, response, jResponse);
            logger.Verbose("Typed API response built");

            logger.Verbose("Building LicenseKeyValidationResponse");
            var validationResponse = new LicenseKeyValidationResponse(apiResponse);
            logger.Verbose("LicenseKeyValidationResponse built");

            logger.Verbose("Validating response");
            // A reply whose signature does not verify is rejected here. IsValid itself throws on a
            // digest mismatch, so both cases end in an exception.
            if (!validationResponse.IsValid)
            {
                throw new Exception("Validating the signature of the ValidateLicenseKeyReponse failed!");
            }
            logger.Verbose("Response validated");

            return validationResponse;
        }


        
        /// <summary>
        /// Checks a key of the form "key/&lt;payload&gt;.&lt;signature&gt;" without any network
        /// call. The part before the first dot must start with "key", and its signature is checked
        /// against the embedded public key. The payload is then base64-decoded and parsed as a JSON
        /// object.
        /// </summary>
        public Task<JObject> ReadLicenseKeyAsync (string licenseKey, CancellationToken cancellationToken = default (CancellationToken))
        {
          var algorithm = SignatureAlgorithm.Ed25519;
          var keyParts = licenseKey.Split(new char[] { '.' });
          // The segment after the first dot is the signature in URL-safe base64, and it is mapped
          // back to standard characters before decoding.
          var signature = Convert.FromBase64String(this.convertBase64UrlString(keyParts[1]));
          var licensePayloadTokenParts = keyParts[0].Split(new char[] { '/' });
          string text;
          byte[] bytes;
          byte[] blob;
          PublicKey publicKey;
          if (licensePayloadTokenParts[0] != "key")
          {
              var message = "Invalid license key prefix: prefix=" + licensePayloadTokenParts[0];
              this.logger.Error(message);
              throw new ApplicationException(message);
          }
              else
          {
              text = this.convertBase64UrlString(licensePayloadTokenParts[1]);
              // The signed bytes are "key/" plus the payload after the '-' and '_' mapping, so
              // that mapping must already be applied when verifying, not only when decoding.
              bytes = Encoding.UTF8.GetBytes("key/" + text);
              blob = Hex.FromHexString("2c5db9d9530436119a0177081788442a85e5f0f458b91869c2ec9e643847c205");
              publicKey = PublicKey.Import(algorithm, blob, KeyBlobFormat.RawPublicKey);
              if (!algorithm.Verify(publicKey, bytes, signature))
              {
                  var message = "Invalid license key signature";
                  this.logger.Error(message);
                  throw new ApplicationException(message);
              }
              // Returns an already completed task, because no I/O is involved. A payload that is
              // not a JSON object makes JObject.Parse throw.
              byte[] payloadBytes = Convert.FromBase64String(text);
              return Task.FromResult<JObject>(Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(payloadBytes)));
          }
        }
	    	
        /// <summary>
        /// Maps URL-safe base64 characters '-' and '_' back to '+' and '/'.
        /// </summary>
        private string convertBase64UrlString(string s)
        {
            return s.Replace("-", "+").Replace("_", "/");
        }

        /// <summary>
        /// Validates by license id with a bearer token and returns the parsed reply without any
        /// signature check. Errors are reported by their codes only, joined as "Errors=" followed
        /// by the codes separated by commas.
        /// </summary>
        public async Task<JToken> ValidateLicenseAsync(string licenseId, string authToken, string productId = null, string deviceFingerprint = null, CancellationToken cancellationToken = default)
        {
            var request = new RestRequest("licenses/" + licenseId + "/actions/validate", Method.POST);
            request.AddHeader("Content-Type", "application/vnd.api+json");
            request.AddHeader("Accept", "application/vnd.api+json");
            request.AddHeader("Authorization", "Bearer " + authToken);
            request.AddJsonBody(new
            {
                meta = new
                {
                    scope = new
                    {
                        fingerprint = deviceFingerprint,
                        product = productId
                    }
                }
            });

            var response = await restClient.ExecuteAsync(request);

            JToken jResponse = null;
            using (var stringReader = new StringReader(response.Content))
            using (var jsonReader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
            {
                jResponse = JToken.ReadFrom(jsonReader);
            }

            if (jResponse["errors"] != null)
            {
                var errors = ((JArray)jResponse["errors"]).Select(e => e["code"].ToString()).ToArray();
                var message = string.Format("Server-side license validation failed! Status={0} Errors={1}", response.StatusCode, string.Join(", ", errors));
                logger.Error(message);
                throw new ApplicationException(message);
            }

            return jResponse;
        }

        /// <summary>
        /// Registers the fingerprint as a machine resource whose relationship points at the license
        /// id, authorized by the activation token.
        /// </summary>
        public async Task<Dictionary<string, object>> ActivateDeviceAsync(string licenseId, string deviceFingerprint, string activationToken, CancellationToken cancellationToken = default)
        {
            var request = new RestRequest("machines", Method.POST);
            request.AddHeader("Authorization", "Bearer " + activationToken);
            request.AddHeader("Content-Type", "application/vnd.api+json");
            request.AddHeader("Accept", "application/vnd.api+json");
            request.AddJsonBody(new
            {
                data = new
                {
                    type = "machine",
                    attributes = new
                    {
                        fingerprint = deviceFingerprint
                    },
                    relationships = new
                    {
                        license = new
                        {
                            data = new
                            {
                                type = "licenses",
                                id = licenseId
                            }
                        }
                    }
                }
            });

            // The reply is deserialized into a string-keyed dictionary, so callers read fields
            // such as data by key.
            var response = await restClient.ExecuteAsync<Dictionary<string, object>>(request);


            if (response.Data.ContainsKey("errors"))
            {
                var errors = (JsonArray)response.Data["errors"];
                if (errors != null)
                {
                    Console.WriteLine($"[ERROR] [ActivateDevice] Status={response.StatusCode} Errors={errors}");
                    Environment.Exit(1);
                }
            }

            return response.Data;
        }

        public async Task<LicenseEntitlementsResponse> GetEntitlementsAsync(string licenseId, string authToken, CancellationToken cancellationToken = default)
        {
            var request = new RestRequest("licenses/" + licenseId + "/entitlements", Method.GET);

            // One request asks for up to 100 entitlements.
            request.AddParameter("limit", 100);

            request.AddHeader("Content-Type", "application/vnd.api+json");
            request.AddHeader("Accept", "application/vnd.api+json");
            request.AddHeader("Authorization", "Bearer " + authToken);

            request.AddJsonBody(new
            {
                meta = new
                {
                    scope = new { }
                }
            });

            var response = await restClient.ExecuteAsync(request);

            JToken jResponse = null;
            using (var stringReader = new StringReader(response.Content))
            using (var jsonReader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
            {
                jResponse = JToken.ReadFrom(jsonReader);
            }

            if (jResponse["errors"] != null)
            {
                var message = BuildApiErrorMessage(response, jResponse);
                logger.Error(message);
                throw new ApplicationException(message);
            }

            var apiResponse = BuildApiResponse(request, response, jResponse);

            // As with key validation, the typed response is only returned after its digest and
            // signature check succeed.
            var entitlementsResponse = new LicenseEntitlementsResponse(apiResponse);
            if (!entitlementsResponse.IsValid)
            {
                throw new Exception("Validating the signature of the LicenseEntitlementsResponse failed!");
            }

            return entitlementsResponse;
        }


        /// <summary>
        /// Puts each error as "Title=..., Error=..., Detail=..." on its own tab-indented line after
        /// the HTTP status.
        /// </summary>
        private string BuildApiErrorMessage(IRestResponse response, JToken jResponse)
        {
            var errors = ((JArray)jResponse["errors"]).Select(e => $"Title={e["title"]}, Error={e["code"]}, Detail={e["detail"]}").ToArray();

            var message =
                $"Server-side license-key validation failed!\r\n\tStatus={response.StatusCode}\r\n\t{string.Join("\r\n\t", errors)})";

            return message;
        }

        /// <summary>
        /// Collects what IsValid needs: the raw body, the Keygen-Digest and Keygen-Date header
        /// values, and the fields of Keygen-Signature. That header is split on commas into
        /// name=value pairs at each pair's first '=', with quotes removed. For example, keyid="k",
        /// algorithm="ed25519" become keyid→k and algorithm→ed25519, and any '=' padding inside the
        /// signature stays in the value. First() throws when a header is missing, and the indexers
        /// throw when keyid, algorithm, signature or headers is absent.
        /// </summary>
        private ApiResponse BuildApiResponse(RestRequest request, IRestResponse response, JToken jResponse)
        {
            // Extract signature header values
            var sig = response.Headers.First(h => h.Name.Equals("Keygen-Signature")).Value.ToString().Split(',')
                .Select(tkn => tkn.Trim())
                .Where(tkn => !string.IsNullOrEmpty(tkn))
                .ToDictionary(tkn => tkn.Substring(0, tkn.IndexOf("=")),
                    tkn => tkn.Substring(tkn.IndexOf("=") + 1).Replace("\"", ""));

            // The host is taken from apiUrl rather than from the response, so it must be the host
            // the server signed for.
            var requestHost = apiUrl.Host;

            var uri = restClient.BuildUri(request);
            // Produces the lower-case method, a space, then the path and query exactly as sent,
            // such as "post " followed by the validate-key path. ApiResponse lower-cases this
            // again before signing.
            var requestTarget = request.Method.ToString().ToLower() + " " + uri.PathAndQuery;


            var requestDateRaw = response.Headers.First(h => h.Name.Equals("Keygen-Date")).Value.ToString();
            // DateTime.Parse uses the current culture and throws if the header text is not a date.
            var requestDate = DateTime.Parse(requestDateRaw);


            return new ApiResponse()
            {
                ResponseRaw = response.Content,
                Response = jResponse,
                Host = requestHost,
                RequestTarget = requestTarget,
                Digest = response.Headers.First(h => h.Name.Equals("Keygen-Digest")).Value.ToString(),
                Date = requestDate,
                DateRaw = requestDateRaw,
                KeyId = sig["keyid"],
                Algorithm = sig["algorithm"],
                Signature = sig["signature"],
                Headers = sig["headers"]
            };
        }
    }
}
