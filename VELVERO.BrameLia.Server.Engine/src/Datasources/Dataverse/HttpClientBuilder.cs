using VELVERO.BrameLia.Server.Domain;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Datasources.Dataverse
{
    /// <summary>
    /// Builds the HttpClient that talks to the Web API (OData v4) of a dataverse datasource. <br />
    /// The client is authorized with an OAuth2 bearer-token obtained with the credentials of the datasource.
    /// </summary>
    public class HttpClientBuilder
    {
        /// <summary>
        /// The path of the Web API below the environment-URL.
        /// </summary>
        private const string WebApiPath = "api/data/v9.2/";

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpClientBuilder"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public HttpClientBuilder(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Builds an HttpClient for the Web API of a dataverse datasource. <br />
        /// The BaseAddress of the client is the root of the Web API (ending with a slash).
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="timeout">The number of seconds to wait for a request to complete (0 = no limit).</param>
        /// <param name="cancellationToken">The optional async-cancellation-token.</param>
        /// <returns>An HttpClient carrying the bearer-token of the datasource.</returns>
        public async Task<HttpClient> BuildAsync(Datasource datasource, int timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            JObject jConnectionString = JObject.Parse(datasource.ConnectionStringProtected);

            string url = getPropertyValue(jConnectionString, "dataverseUrl")?.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new Exception("The dataverse-URL is missing!");
            }
            if (!url.EndsWith("/")) url += "/";

            // The environment-URL is the audience of the token; the Web API lives below it
            Uri webApiRoot = url.IndexOf("/api/data/", StringComparison.InvariantCultureIgnoreCase) >= 0
                ? new Uri(url)
                : new Uri(new Uri(url), WebApiPath);
            string environmentUrl = webApiRoot.GetLeftPart(UriPartial.Authority);

            string tenantId = getPropertyValue(jConnectionString, "dataverseTenantId");
            string clientId = getPropertyValue(jConnectionString, "dataverseClientId");
            string clientSecret = getPropertyValue(jConnectionString, "dataverseClientSecret");
            string username = getPropertyValue(jConnectionString, "dataverseUsername");
            string password = getPropertyValue(jConnectionString, "dataversePassword");

            string tokenUrl = getPropertyValue(jConnectionString, "dataverseTokenUrl")?.Trim();
            if (string.IsNullOrWhiteSpace(tokenUrl))
            {
                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    throw new Exception("The dataverse-tenant-ID is missing!");
                }
                tokenUrl = "https://login.microsoftonline.com/" + tenantId.Trim() + "/oauth2/v2.0/token";
            }

            if (string.IsNullOrWhiteSpace(clientId))
            {
                throw new Exception("The dataverse-client-ID is missing!");
            }

            // The username/password-grant is used when a username is set, otherwise the client-credentials-grant
            var form = new List<KeyValuePair<string, string>>();
            if (!string.IsNullOrWhiteSpace(username))
            {
                form.Add(new KeyValuePair<string, string>("grant_type", "password"));
                form.Add(new KeyValuePair<string, string>("client_id", clientId));
                if (!string.IsNullOrEmpty(clientSecret))
                {
                    form.Add(new KeyValuePair<string, string>("client_secret", clientSecret));
                }
                form.Add(new KeyValuePair<string, string>("username", username));
                form.Add(new KeyValuePair<string, string>("password", password ?? string.Empty));
            }
            else
            {
                form.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
                form.Add(new KeyValuePair<string, string>("client_id", clientId));
                form.Add(new KeyValuePair<string, string>("client_secret", clientSecret ?? string.Empty));
            }
            form.Add(new KeyValuePair<string, string>("scope", environmentUrl + "/.default"));

            HttpClient client = new HttpClient()
            {
                BaseAddress = webApiRoot,
                Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan
            };

            try
            {
                logger.Debug("Requesting an access-token from: {URL}.", tokenUrl);

                string accessToken;
                using (var content = new FormUrlEncodedContent(form))
                using (HttpResponseMessage response = await client.PostAsync(tokenUrl, content, cancellationToken))
                {
                    string responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"The access-token couldn't be obtained: {(int)response.StatusCode} {response.ReasonPhrase} {responseString}");
                    }
                    accessToken = (string)JObject.Parse(responseString)["access_token"];
                }

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    throw new Exception("The token-endpoint didn't return an access-token!");
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("OData-MaxVersion", "4.0");
                client.DefaultRequestHeaders.Add("OData-Version", "4.0");
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return client;
        }

        private string getPropertyValue(JObject jsonNode, string propertyName)
        {
            var property = jsonNode.OfType<JProperty>().Where(prop => prop.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            if (property == null || property.Value.Type == JTokenType.Null) return null;

            return property.Value.ToString();
        }
    }
}
