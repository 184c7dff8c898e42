/*
 * Builds an HttpWebRequest for a REST datasource from two JSON documents: the datasource's
 * protected connection string, which supplies the endpoint and authentication settings, and the
 * probe query, which supplies the path, method and request content type. The endpoint and path are
 * joined into a URL that ends in '?' or '&'. QueryHelper then applies the execution options'
 * parameters to it with the RestGet dialect. Authentication is added as a Basic header, a key
 * header or a key query-string pair, and the trailing delimiter is trimmed before the request is
 * created.
 */
using VELVERO.BrameLia.Common.Json;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Scripting;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace VELVERO.BrameLia.Server.Engine.Datasources.REST
{
    public class RestRequestBuilder
    {
        private readonly QueryHelper queryHelper;

        public RestRequestBuilder(QueryHelper queryHelper)
        {
            this.queryHelper = queryHelper;
        }

        public HttpWebRequest Build(Datasource datasource, DynamicProbe dynamicProbe, ExecutionOptions options)
        {
            JObject jQuery = JObject.Parse(dynamicProbe.Query);
            JObject jConnectionString = JObject.Parse(datasource.ConnectionStringProtected);

            // The endpoint is trimmed, and a missing or blank value stops the build with an
            // exception.
            String endpoint = getPropertyValue(jConnectionString, "endpoint", (String)null)?.Trim();

            if (String.IsNullOrWhiteSpace(endpoint))
            {
                throw new Exception("The endpoint is missing!");
            }

            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }

            String path = getPropertyValue(jQuery, "path", (String)null)?.Trim() ?? "";
            if (!path.StartsWith("/")) path = "/" + path;

            // Normalizes the path so it ends with a separator ready for more parameters: "/items"
            // becomes "/items?", "/items?a=1" becomes "/items?a=1&", and "/items?a=1&" stays
            // unchanged.
            if (path.Contains("?") && !path.EndsWith("&"))
            {
                path += "&";
            }
            if (!path.Contains("?"))
            {
                path += "?";
            }

            String url = endpoint + path;

            url = queryHelper.ApplyQueryParameters(url, DialectType.RestGet, options.Parameters);

            String authType = getPropertyValue(jConnectionString, "authenticationType", (String)null);
            String username = getPropertyValue(jConnectionString, "authenticationUsername", (String)null);
            String password = getPropertyValue(jConnectionString, "authenticationPassword", (String)null);
            String keyPosition = getPropertyValue(jConnectionString, "authenticationKeyPosition", (String)null);
            String keyName = getPropertyValue(jConnectionString, "authenticationKeyName", (String)null);
            String keyValue = getPropertyValue(jConnectionString, "authenticationKeyValue", (String)null);

            //Add authentication
            String authHeaderName = "";
            String authHeaderValue = "";

            // The match is case-insensitive through ToUpper. A missing or unrecognized type falls
            // to the default case, which throws.
            switch (authType?.ToUpper())
            {
                case "BASIC":
                    //Add an authorization header based on username and password. Username and password are concatenated into one string and encoded using the Base64 standard
                    String userPass = username + ":" + password;
                    // For example, username "u" and password "p" become "u:p", which is sent as
                    // "Basic dTpw".
                    userPass = Convert.ToBase64String(Encoding.Default.GetBytes(userPass));
                    authHeaderName = "Authorization";
                    authHeaderValue = "Basic " + userPass;
                    break;
                case "KEY":
                    //Add key authorization either in header or on query string
                    if (keyPosition.ToUpper() == "HEADER")
                    {
                        authHeaderName = keyName;
                        authHeaderValue = keyValue;
                    }
                    else
                    {
                        url = url + keyName + "=" + Uri.EscapeDataString(keyValue ?? "") + "&";
                    }
                    break;
                case "NOAUTH":
                    //Do nothing
                    break;
                default:
                    throw new Exception("Invalid REST authentication-type '" + authType + "'");
            }

            //Remove trailing delimiter
            if (url.EndsWith("?") || url.EndsWith("&")) url = url.Substring(0, url.Length - 1);


            //Create the web-request
            HttpWebRequest request = WebRequest.CreateHttp(new Uri(url));

            var method = getPropertyValue(jQuery, "method", (String)null);

            // Without a method property, the request keeps HttpWebRequest's default method.
            request.Method = method?.ToUpper() ?? request.Method;
            if (!String.IsNullOrWhiteSpace(authHeaderName))
            {
                // A header is set only when Basic or header-key authentication produced a name;
                // NOAUTH and query-string keys leave the headers untouched.
                request.Headers[authHeaderName] = authHeaderValue;
            }

            var requestContentType = getPropertyValue(jQuery, "requestContentType", (String)null);
            // The value is copied as given, so it stays null when the query has no
            // requestContentType.
            request.ContentType = requestContentType;

            return request;
        }

        /// <summary>
        /// Searches only the node's direct child properties, matches names case-insensitively,
        /// takes the first match and returns defaultValue when none is found. Enums are parsed
        /// case-insensitively, JToken, JArray and JObject receive the raw value, and every other
        /// type must implement IConvertible.
        /// </summary>
        private T getPropertyValue<T>(JToken jsonNode, String propertyName, T defaultValue = default(T))
        {
            var property = jsonNode.OfType<JProperty>().Where(prop => prop.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            if (property == null) return defaultValue;

            T converted;
            if (typeof(T).IsEnum)
            {
                try
                {
                    converted = (T)Enum.Parse(typeof(T), property.Value.ToString(), true);
                }
                catch
                {
                    // Any enum parse failure is rethrown with the property name and its offending
                    // value.
                    throw new Exception($"Invalid value '{property.Value}' for property '{propertyName}'!");
                }
            }
            else
            {
                if (typeof(T) == typeof(JToken)) return (T)(object)property.Value;
                if (typeof(T) == typeof(JArray)) return (T)(object)property.Value;
                if (typeof(T) == typeof(JObject)) return (T)(object)property.Value;

                if (typeof(T).GetInterfaces().Contains(typeof(IConvertible)) == false)
                {
                    throw new Exception("The return-type " + typeof(T).Name + " doesn't implement IConvertible!");
                }

                converted = (T)Convert.ChangeType(property.Value, typeof(T));
            }

            return converted;
        }
    }
}
