/*
 * Turns an alert event into a JSON webhook call and records how the call went. AlertAsync reads
 * the URL, method, headers and timeout from the handler's configuration XML. It builds the message
 * through WebhookMessageContainer, sends it with WebRequest, and writes a request/response
 * snapshot into one JObject. That JObject is stored through IAlertActionLogService as a Success
 * entry for a 2xx status, or as a Fail entry before the exception is rethrown. ValidateAsync
 * checks the same configuration ahead of time, and getHeaders is the one header reader that both
 * methods share.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Services;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Serilog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook
{
    public class WebhookAlertHandlerImplementation : AlertHandlerImplementationBase, IAlertHandlerImplementation
    {
        private readonly Serilog.ILogger _logger;
        private readonly IAlertActionLogService _alertActionLogService;
        private readonly ITestService _testService;
        private readonly IInstanceService _instanceService;
        /// <summary>
        /// Used for the outgoing body: property names become camelCase and null properties are
        /// dropped, so message sections that the builders leave null are left out of the JSON
        /// entirely.
        /// </summary>
        private readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public WebhookAlertHandlerImplementation(
            Serilog.ILogger logger,
            IAlertActionLogService alertActionLogService,
            ITestService testService,
            IInstanceService instanceService)
        {
            _logger = logger;
            _alertActionLogService = alertActionLogService;
            _testService = testService;
            _instanceService = instanceService;
        }
        /// <summary>
        /// Key that names this handler type; it is returned unchanged by every instance.
        /// </summary>
        public virtual string Identifier
        {
            get { return "WEBHOOK"; }
        }

        /// <summary>
        /// Licensing feature that must be enabled for this handler to be offered.
        /// </summary>
        public virtual Feature RequiredFeature
        {
            get { return Feature.WebhookAlerts; }
        }

        /// <summary>
        /// Makes one attempt with no retry, which is why every log entry uses AttemptNumber 1. Any
        /// failure is logged and then rethrown to the caller. The cancellation token is accepted
        /// but never consulted.
        /// </summary>
        public async Task AlertAsync(
            Guid alertActionId,
            Alert alert,
            AlertHandler handler,
            AlertTrigger trigger,
            EventContext context,
            CancellationToken cancellationToken)
        {
            // Declared outside the try so that both the catch block and the finally block can
            // reach it; finally closes whichever response is stored here.
            WebResponse response = null;
            // Shared by the success path and the catch block. The "request" section is added only
            // once the request object has been built, so a failure that happens earlier (for
            // example in WebRequest.Create) produces a Fail log that carries only the exception
            // chain.
            var logPayload = new JObject();
            try
            {
                string url = getConfigValue("Url", null, handler.ConfigurationXml);
                string method = getConfigValue("Method", "POST", handler.ConfigurationXml);
                var headers = getHeaders(handler.ConfigurationXml);
                var timeout = getConfigValueInt32("Timeout", 10000, handler.ConfigurationXml);
                // Small values are taken as seconds: a configured 30 becomes 30000 ms, while 1000
                // or more is used as milliseconds as it stands.
                if (timeout < 1000)
                {
                    timeout *= 1000;
                }

                _logger.Verbose("Preparing Webhook-Request (AlertActionId:{AlertActionId}, {Method}, {Url})",
                    alertActionId, method, url);

                // The environment block of the message always comes from the instance named
                // "default", whatever instance raised the alert.
                var instance = await _instanceService.GetInstanceByNameAsync("default");
                _logger.Verbose("Building message for Webhook-Request (AlertActionId:{AlertActionId})", alertActionId);

                // The body is wrapped in a container, so the JSON top level holds alertActionId
                // and message.
                var message = await WebhookMessageContainer.BuildAsync(alertActionId, context, instance, _testService);
                var messageJson = JsonConvert.SerializeObject(message, Formatting.None, serializerSettings);
                _logger.Verbose("Message for Webhook-Request built (AlertActionId:{AlertActionId}): {MessageJson}", alertActionId, messageJson);

                WebRequest httpWebRequest = WebRequest.Create(url);
                httpWebRequest.Method = method;

                // Create POST data and convert it to a byte array.
                var postBytes = Encoding.UTF8.GetBytes(messageJson);

                httpWebRequest.ContentType = "application/json";
                // Set from the UTF-8 byte count, not the string length, so that non-ASCII
                // characters are counted correctly.
                httpWebRequest.ContentLength = postBytes.Length;
                httpWebRequest.Timeout = timeout;

                // Duplicate keys are not checked here; ValidateAsync is where they are rejected.
                foreach (var kv in headers)
                {
                    httpWebRequest.Headers.Add(kv.Key, kv.Value);
                }

                JObject reqHeaders = new JObject();
                // Enumerating the header collection yields the header names, and each value is
                // looked up by that name. This snapshot is taken after the configured headers are
                // added.
                foreach (var headerKeyValuePair in httpWebRequest.Headers)
                {
                    var key = headerKeyValuePair.ToString();
                    var value = httpWebRequest.Headers[key];
                    reqHeaders.Add(new JProperty(key, value));
                }
                // Same options as serializerSettings, but as a JsonSerializer, so the logged
                // content is a nested JSON object instead of an escaped string.
                JsonSerializer logSerializer = new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };
                var logRequest = new JObject(
                    new JProperty("uri", JToken.FromObject(httpWebRequest.RequestUri.ToString())),
                    new JProperty("method", JToken.FromObject(httpWebRequest.Method)),
                    new JProperty("timeout", JToken.FromObject(httpWebRequest.Timeout)),
                    new JProperty("headers", reqHeaders),
                    new JProperty("contentType", JToken.FromObject(httpWebRequest.ContentType)),
                    new JProperty("content", JToken.FromObject(message, logSerializer))
                );
                // Added before the body is written, so a failure during sending or receiving still
                // leaves the request details in the Fail log.
                logPayload.Add(new JProperty("request", logRequest));

                // Write data
                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                // The response must be cast to HttpWebResponse to read the status and headers; it
                // is assigned to the outer variable first so that finally closes it.
                response = httpWebRequest.GetResponse();
                HttpWebResponse httpWebResponse = (HttpWebResponse)response;

                string responseContent = null;
                // ContentLength is -1 when the server sends no length. Both that case and 0 leave
                // responseContent null, and it is then logged as an empty string.
                if (httpWebResponse.ContentLength > 0)
                {
                    // if 'GetResponseStream' is called but the streaming is empty, 'ProtocolViolationException' gets thrown

                    var encoding = System.Text.Encoding.UTF8;
                    using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                }

                JObject resHeaders = new JObject();
                foreach (var headerKeyValuePair in httpWebResponse.Headers)
                {
                    var key = headerKeyValuePair.ToString();
                    var value = httpWebResponse.Headers[key];
                    resHeaders.Add(new JProperty(key, value));
                }

                // Optional string fields are added only when they are non-empty, so the logged
                // response holds just what the server supplied.
                var logResponse = new JObject(
                    new JProperty("statusCode", JToken.FromObject(httpWebResponse.StatusCode))
                );
                if (!String.IsNullOrEmpty(httpWebResponse.StatusDescription))
                {
                    logResponse.Add(new JProperty("statusDescription", JToken.FromObject(httpWebResponse.StatusDescription)));
                }
                logResponse.Add(new JProperty("headers", resHeaders));
                if (!String.IsNullOrEmpty(httpWebResponse.Server))
                {
                    logResponse.Add(new JProperty("server", JToken.FromObject(httpWebResponse.Server)));
                }
                if (!String.IsNullOrEmpty(httpWebResponse.CharacterSet))
                {
                    logResponse.Add(new JProperty("characterSet", JToken.FromObject(httpWebResponse.CharacterSet)));
                }
                if (!String.IsNullOrEmpty(httpWebResponse.ContentType))
                {
                    logResponse.Add(new JProperty("contentType", JToken.FromObject(httpWebResponse.ContentType)));
                }
                if (!String.IsNullOrEmpty(httpWebResponse.ContentEncoding))
                {
                    logResponse.Add(new JProperty("contentEncoding", JToken.FromObject(httpWebResponse.ContentEncoding)));
                }
                logResponse.Add(new JProperty("content", JToken.FromObject(responseContent ?? "")));

                logPayload.Add(new JProperty("response", logResponse));
                // Only 200 to 299 counts as success. Any other status that gets this far is turned
                // into an exception, so that it goes through the same Fail logging in the catch
                // block.
                if ((int)httpWebResponse.StatusCode >= 200 &&
                    (int)httpWebResponse.StatusCode < 300)
                {
                    await _alertActionLogService.LogAsync(new AlertActionLog
                    {
                        AlertActionId = alertActionId,
                        AttemptNumber = 1,
                        AlertHandlerType = GetType().FullName,
                        Status = AlertActionLogStatus.Success,
                        CreatedAt = DateTime.UtcNow,
                        Payload = logPayload
                    });
                    _logger.Verbose("Webhook-Request successfully sent (AlertActionId:{AlertActionId}).",
                        alertActionId);
                }
                else
                {
                    throw new Exception(
                        $"Couldn't {method} to webhook '{url}' (AlertActionId:{alertActionId}). StatusCode: {httpWebResponse.StatusCode}, StatusDescription: {httpWebResponse.StatusDescription}");
                }
            }
            catch (Exception ex)
            {
                // A WebException that carries a server response is adopted here so the finally
                // block closes it. For an HTTP response, any "response" section already logged is
                // replaced by one that holds only the status code.
                if (response == null && ex is WebException webEx && webEx.Response != null)
                {
                    response = webEx.Response;
                    if (webEx.Response is HttpWebResponse errorResponse)
                    {
                        logPayload["response"] = new JObject(
                            new JProperty("statusCode", JToken.FromObject(errorResponse.StatusCode)));
                    }
                }
                Exception currentEx = ex;
                JObject currentLogPayload = logPayload;
                // Nests the whole InnerException chain: each exception's details object receives
                // its inner exception under "exception". For example, a WebException wrapping an
                // IOException is logged as payload.exception.exception.
                while (currentEx != null)
                {
                    var exceptionDetails = new JObject(
                        new JProperty("type", currentEx.GetType().FullName),
                        new JProperty("message", currentEx.Message),
                        new JProperty("stackTrace", currentEx.StackTrace)
                    );
                    currentLogPayload.Add(new JProperty("exception", exceptionDetails));
                    currentLogPayload = exceptionDetails;
                    currentEx = currentEx.InnerException;
                }

                // The Fail entry is written before the error is logged and rethrown, so the action
                // log records the attempt even though the caller sees the exception.
                await _alertActionLogService.LogAsync(new AlertActionLog
                {
                    AlertActionId = alertActionId,
                    AttemptNumber = 1,
                    AlertHandlerType = GetType().FullName,
                    Status = AlertActionLogStatus.Fail,
                    CreatedAt = DateTime.UtcNow,
                    Payload = logPayload
                });
                _logger.Error(ex, "An exception occured while processing a Webhook alert (AlertActionId:{AlertActionId}).",
                    alertActionId);
                throw;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Checks the configuration without sending anything and returns the first problem it
        /// finds, in this order: a missing URL, a URL that is not absolute, a disallowed method,
        /// then duplicate header keys.
        /// </summary>
        public Task<AlertHandlerValidationResult> ValidateAsync(Alert alert, AlertHandler handler,
            AlertTrigger trigger, CancellationToken cancellationToken)
        {
            string url = getConfigValue("Url", null, handler.ConfigurationXml);
            if (url == null || url.Length == 0)
            {
                return Task.FromResult(new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Invalid,
                    Message = "Webhook Url is not specified!"
                });
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return Task.FromResult(new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Invalid,
                    Message = $"Invalid Webhook-Url {url}!"
                });
            }

            string method = getConfigValue("Method", "POST", handler.ConfigurationXml);
            // The check is made on the upper-cased method, so "post" passes here even though
            // AlertAsync sends the method exactly as it was configured.
            if (!(new System.Collections.Generic.List<string> { "POST", "PUT" }).Contains(method.ToUpper()))
            {
                return Task.FromResult(new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Invalid,
                    Message = $"Invalid Http-Method {method}! Only POST and PUT are allowed!"
                });
            }

            var headers = getHeaders(handler.ConfigurationXml);
            // Keys are grouped with exact, case-sensitive string comparison, so "X-Key" and
            // "x-key" do not count as duplicates.
            var duplicateHeaders = headers.GroupBy(x => x.Key).Where(x => x.Count() > 1).ToList();
            var hasDuplicates = duplicateHeaders.Any();
            if (hasDuplicates)
            {
                return Task.FromResult(new AlertHandlerValidationResult
                {
                    Result = AlertHandlerValidationResults.Invalid,
                    Message = $"There are multiple Http-Headers that have the same key!"
                });
            }

            return Task.FromResult(new AlertHandlerValidationResult
            {
                Result = AlertHandlerValidationResults.Valid
            });
        }

        /// <summary>
        /// Returns an empty list when the configuration has no Headers element.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> getHeaders(XDocument config)
        {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<String, String>> header = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

            // Only the first Headers element anywhere in the document is used; any later ones are
            // ignored.
            XElement headers = config.Descendants(XName.Get("Headers")).FirstOrDefault();
            if (headers != null)
            {
                // Descendants() covers elements at every depth below Headers, and each of them
                // needs both key and value attributes. If either is missing, reading .Value
                // throws.
                header = headers.Descendants().Select(x => new System.Collections.Generic.KeyValuePair<string, string>(x.Attribute(XName.Get("key")).Value, x.Attribute(XName.Get("value")).Value)).ToList();
            }

            return header;
        }
    }
}
