/*
 * Sends an alert as HTML e-mail through the instance's SMTP settings, one message per configured
 * recipient, and records the outcome with the alert action log service. AlertAsync reads subject,
 * body, optional layout snippet, priority and recipients from the handler's configuration XML. It
 * compiles subject and body as Handlebars templates and renders them against an EmailScriptGlobals
 * object whose recipient fields change before each send. Progress and per-mail results collect in
 * one JSON payload that is stored once, as Success or as Error with the exception chain.
 * ValidateAsync checks the recipient list, and a static flag keeps the custom template helper from
 * being registered more than once.
 */
#nullable enable
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Alerts.Globals;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using HandlebarsDotNet;
using MimeKit;
using MimeKit.Encodings;
using Newtonsoft.Json.Linq;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using VELVERO.BrameLia.Common.Handlebars;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public class EmailAlertHandlerImplementation : AlertHandlerImplementationBase, IAlertHandlerImplementation
    {
        private readonly ILogger _logger;
        private readonly IInstanceService _instanceService;
        private readonly IExportService _exportService;
        private readonly ISnippetManager _snippetManager;
        private readonly IAlertActionLogService _alertActionLogService;
        /// <summary>
        /// Static, so it is shared by every instance; RegisterLocal sets it after the first
        /// registration because Handlebars helpers are registered globally.
        /// </summary>
        private static bool isRegistered = false;

        public string Identifier => "EMAIL";

        public Feature RequiredFeature => Feature.Alerting;

        /// <summary>
        /// Runs both helper registrations on every construction, so templates compiled later in
        /// AlertAsync can use them.
        /// </summary>
        public EmailAlertHandlerImplementation(ILogger logger, IInstanceService instanceService, IExportService exportService, ISnippetManager snippetManager, IAlertActionLogService alertActionLogService)
        {
            _logger = logger;
            _instanceService = instanceService;
            _exportService = exportService;
            _snippetManager = snippetManager;
            _alertActionLogService = alertActionLogService;

            // register global helpers
            HandlebarsHelpers.Register();
            // register local helpers
            RegisterLocal();
        }

        public async Task AlertAsync(Guid alertActionId, Alert alert, AlertHandler handler, AlertTrigger trigger, EventContext context, CancellationToken cancellationToken)
        {
            // The payload takes the shape {"logs": [...], "emails": [...]}; on failure an
            // "exception" property is added at the top level, and the same object is stored
            // whether the run succeeds or fails.
            JObject logPayload = new JObject();
            JArray jLogs = new JArray();
            logPayload.Add(new JProperty("logs", jLogs));
            JArray jEmails = new JArray();
            logPayload.Add(new JProperty("emails", jEmails));

            try
            {
                var instance = await _instanceService.GetInstanceAsync(1);
                // Throwing here lands in the outer catch, so even a missing host produces an Error
                // entry in the alert action log before the exception is rethrown.
                if (string.IsNullOrEmpty(instance.SmtpHost))
                {
                    throw new MissingConfigurationException("Cannot send E-Mail-Alert because the SMTP-configuration on instance-level is missing.");
                }

                Boolean attachXlsxTestResult = false;
                if (context.TestResult != null)
                {
                    // Only the exact string "1" turns the attachment on; a value such as "true"
                    // leaves it off. Without a test result the setting is not read.
                    var bAttach = getConfigValue("AttachTestResultXLSX", "0", handler.ConfigurationXml);
                    if (bAttach.Equals("1"))
                    {
                        attachXlsxTestResult = true;
                    }
                }

                // One globals object serves every recipient: the environment and sender values are
                // set once, and ToName/ToAddress are overwritten inside the send loop.
                var globals = new EmailScriptGlobals(context);
                globals.Environment.FrontendUrl = instance.FrontendUrl;
                globals.Environment.DisplayName = instance.DisplayName;

                var message = new MimeMessage();

                var subjectTemplate = getConfigValue("Subject", "", handler.ConfigurationXml);
                // Compiled once and rendered per recipient, so recipient fields in the subject
                // resolve differently for each mail.
                var subjectTemplateCompiled = Handlebars.Compile(subjectTemplate);

                var bodyTemplate = getConfigValue("Body", "", handler.ConfigurationXml);
                var snippetMarkup = default(string);
                var layoutSnippetCode = getConfigValue("LayoutSnippetCode", "", handler.ConfigurationXml);
                // With a layout snippet, its {{Subject}} and {{Content}} markers are replaced by
                // the raw subject and body templates as plain text before compiling. The template
                // expressions inside them therefore compile as part of the layout. An empty
                // snippet body leaves the body template unchanged.
                if (!layoutSnippetCode.Equals(""))
                {
                    var snippet = await _snippetManager.GetSnippetByCodeAsync(layoutSnippetCode, true);
                    snippetMarkup = snippet.Body;
                    if (!string.IsNullOrEmpty(snippetMarkup))
                    {
                        var bt = snippetMarkup.Replace("{{Subject}}", subjectTemplate);
                        bt = bt.Replace("{{Content}}", bodyTemplate);
                        bodyTemplate = bt;
                    }
                }
                var bodyTemplateCompiled = Handlebars.Compile(bodyTemplate);

                globals.FromAddress = instance.EmailSenderAddress;
                globals.FromName = instance.EmailSenderName;

                message.From.Add(new MailboxAddress(globals.FromName, globals.FromAddress));
                // A non-numeric Priority makes int.Parse throw, which the outer catch records as
                // an Error.
                var priority = int.Parse(getConfigValue("Priority", "1", handler.ConfigurationXml));
                message.Priority = (MessagePriority)priority;
                // Only the three named priorities set an X-Priority header; any other parsed
                // number leaves XPriority at its default.
                switch (message.Priority)
                {
                    case MessagePriority.NonUrgent:
                        message.XPriority = XMessagePriority.Low;
                        break;

                    case MessagePriority.Normal:
                        message.XPriority = XMessagePriority.Normal;
                        break;

                    case MessagePriority.Urgent:
                        message.XPriority = XMessagePriority.High;
                        break;
                }

                // Recipient loading throws if the Recipients element or a name/address attribute
                // is missing. An empty Recipients element yields an empty list, and the loop below
                // then sends nothing but the run is still logged as Success.
                var recipients = getRecipients(handler.ConfigurationXml);
                var attachments = new List<MimePart>();

                // The attachment is built once and the same MimePart is added to the multipart of
                // every recipient's message.
                if (attachXlsxTestResult)
                {
                    var fileStream = new MemoryStream(await _exportService.ExportTestResultAsXlsxAsync(context.TestResult.TestResultId));

                    // Sets the read position to the first byte so the attachment content is read
                    // from the start.
                    fileStream.Seek(0, SeekOrigin.Begin);

                    var attachment = new MimePart("application", "vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                    {
                        Content = new MimeContent(fileStream, ContentEncoding.Binary),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = Path.GetFileName("Testresults.xlsx")
                    };

                    attachments.Add(attachment);
                }

                // The using block disposes the client whenever an exception leaves the block,
                // including when it leaves before DisconnectAsync.
                using (var client = new SmtpClient())
                {
                    try
                    {
                        _logger.Verbose("Connecting to the SMTP-server.");

                        // SecureSocketOptions.Auto lets MailKit choose TLS by port and server
                        // capabilities (SSL on connect for 465, STARTTLS when offered), while None
                        // keeps the connection unencrypted.
                        if (instance.SmtpSSL)
                        {
                            await client.ConnectAsync(instance.SmtpHost, instance.SmtpPort, SecureSocketOptions.Auto, cancellationToken);
                        }
                        else
                        {
                            await client.ConnectAsync(instance.SmtpHost, instance.SmtpPort, SecureSocketOptions.None, cancellationToken);
                        }

                        payloadLogDebug(jLogs, "Successfully connected to the SMTP-server.");
                        _logger.Verbose("Successfully connected to the SMTP-server.");
                    }
                    catch (Exception exc)
                    {
                        // The failure is first written into the payload, then wrapped so the outer
                        // catch stores both the log entry and the exception chain.
                        payloadLogError(jLogs, "An exception occured while connecting to the SMTP-server.", exc);
                        throw new Exception("An exception occured while connecting to the SMTP-server.", exc);
                    }

                    // When SmtpAuthenticate is off, credentials are never sent, even if they are
                    // configured.
                    if (instance.SmtpAuthenticate)
                    {
                        try
                        {
                            _logger.Verbose("Authenticating at the SMTP-server.");
                            await client.AuthenticateAsync(instance.SmtpUsername, instance.SmtpPassword, cancellationToken);
                            payloadLogDebug(jLogs, "Successfully authenticated at the SMTP-server.");
                            _logger.Verbose("Successfully authenticated at the SMTP-server.");
                        }
                        catch (Exception exc)
                        {
                            payloadLogError(jLogs, "An exception occured while authenticating to the SMTP-server.", exc);
                            throw new Exception("An exception occured while authenticating to the SMTP-server.", exc);
                        }
                    }
                    else
                    {
                        payloadLogDebug(jLogs, "No Authentication needed on SMTP-server.");
                        _logger.Verbose("No Authentication needed on SMTP-server.");
                    }

                    // The same MimeMessage is reused for every recipient: To, Subject and Body are
                    // replaced each pass, so each mail carries exactly one recipient.
                    foreach (var recipient in recipients)
                    {
                        globals.ToName = recipient.Name;
                        globals.ToAddress = recipient.Address;

                        message.To.Clear();
                        message.To.Add(recipient);

                        // Handlebars HTML-escapes {{ }} output, so a rendered subject like "A
                        // &amp; B" is decoded back to "A & B" for the plain-text header; the HTML
                        // body keeps its escaping.
                        var subject = System.Net.WebUtility.HtmlDecode(subjectTemplateCompiled.Invoke(globals));
                        message.Subject = subject;

                        var body = bodyTemplateCompiled.Invoke(globals);

                        var mimepart = new TextPart("html")
                        {
                            Text = body
                        };

                        // A "mixed" multipart puts the HTML text first, followed by any
                        // attachments.
                        var multipart = new Multipart("mixed")
                        {
                            mimepart
                        };

                        foreach (var attachment in attachments)
                        {
                            multipart.Add(attachment);
                        }

                        message.Body = multipart;

                        // The first failed send records a FAILED email entry and throws, so later
                        // recipients in the list are not mailed and the run is logged as Error.
                        try
                        {
                            _logger.Verbose("Sending E-Mail-Alert with subject '{Subject}' to {RecipientName} ({RecipientAddress}).", subject, globals.ToName, globals.ToAddress);
                            await client.SendAsync(message, cancellationToken);
                        }
                        catch (Exception exc)
                        {
                            payloadLogEmail(jEmails, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(globals.ToAddress, globals.ToName) }, subject, "FAILED");
                            payloadLogError(jLogs, $"An exception occured while sending an E-Mail with subject '{subject}' to {globals.ToName} ({globals.ToAddress}).", exc);
                            throw new Exception($"An exception occured while sending an E-Mail.", exc);
                        }
                        payloadLogEmail(jEmails, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(globals.ToAddress, globals.ToName) }, subject, "OK");
                        payloadLogInfo(jLogs, $"E-Mail-Alert with subject '{subject}' sent to {globals.ToName} ({globals.ToAddress}).");
                        _logger.Information("E-Mail-Alert with subject '{Subject}' sent to {RecipientName} ({RecipientAddress}).", subject, globals.ToName, globals.ToAddress);
                    }

                    // Reached only when every send succeeded; the quit command is sent before the
                    // client is disposed.
                    await client.DisconnectAsync(true, cancellationToken);
                }

                // AttemptNumber is always 1 here; the payload holds the connect/auth debug entries
                // plus one "emails" entry and one info entry per recipient.
                await _alertActionLogService.LogAsync(new AlertActionLog()
                {
                    AlertActionId = alertActionId,
                    AttemptNumber = 1,
                    AlertHandlerType = GetType().FullName,
                    Status = AlertActionLogStatus.Success,
                    CreatedAt = DateTime.UtcNow,
                    Payload = logPayload
                });
            }
            catch (Exception e)
            {
                var exception = e;
                var currentJObject = logPayload;
                // Walks the InnerException chain and nests each level under the previous one.
                // Example: a wrapped connect error with an inner socket error becomes
                // payload.exception.exception.
                while (exception != null)
                {
                    var nextJException = new JObject(
                        new JProperty("type", exception.GetType().FullName),
                        new JProperty("message", exception.Message),
                        new JProperty("stackTrace", exception.StackTrace)
                        );
                    currentJObject.Add(new JProperty("exception", nextJException));
                    currentJObject = nextJException;
                    exception = exception.InnerException;
                }

                await _alertActionLogService.LogAsync(new AlertActionLog()
                {
                    AlertActionId = alertActionId,
                    AttemptNumber = 1,
                    AlertHandlerType = GetType().FullName,
                    Status = AlertActionLogStatus.Error,
                    CreatedAt = DateTime.UtcNow,
                    Payload = logPayload
                });

                _logger.Error(e, "An exception occured while processing an E-Mail alert.");
                // A bare throw rethrows the original exception with its stack trace after the
                // Error log and Serilog entry are written.
                throw;
            }
        }

        /// <summary>
        /// Reads the first Recipients element anywhere in the XML, one MailboxAddress per child
        /// element from its name and address attributes. Every failure, including a missing
        /// element, surfaces as one wrapped exception.
        /// </summary>
        private List<MailboxAddress> getRecipients(XDocument config)
        {
            try
            {
                return
                    config.Descendants(XName.Get("Recipients")).FirstOrDefault().Elements()
                    .Select(xR =>
                    {
                        return new MailboxAddress(
                            xR.Attribute("name").Value,
                            xR.Attribute("address").Value
                            );
                    }
                    )
                    .ToList();
            }
            catch (Exception exc)
            {
                throw new Exception("Couldn't load Recipients-configuration!", exc);
            }
        }

        /// <summary>
        /// Loading errors from getRecipients propagate as exceptions rather than as an Invalid
        /// result.
        /// </summary>
        public Task<AlertHandlerValidationResult> ValidateAsync(Alert alert, AlertHandler handler, AlertTrigger trigger, CancellationToken cancellationToken)
        {
            var recipients = getRecipients(handler.ConfigurationXml);

            if (recipients.Count == 0)
            {
                return Task.FromResult(new AlertHandlerValidationResult() { Result = AlertHandlerValidationResults.Invalid, Message = "At least one recipient is needed!" });
            }

            var invalidAddresses = new List<MailboxAddress>();
            var regexMailboxAddress = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$", RegexOptions.Compiled | RegexOptions.Singleline);

            foreach (var recipient in recipients)
            {
                if (!regexMailboxAddress.IsMatch(recipient.Address))
                {
                    invalidAddresses.Add(recipient);
                }
            }

            // The message reports how many addresses failed, not which ones.
            if (invalidAddresses.Count > 0)
            {
                return Task.FromResult(new AlertHandlerValidationResult() { Result = AlertHandlerValidationResults.Invalid, Message = string.Format("There are {0} invalid e-mail-addresses in the list of recipients!", invalidAddresses.Count) });
            }

            return Task.FromResult(new AlertHandlerValidationResult() { Result = AlertHandlerValidationResults.Valid });
        }

        /// <summary>
        /// Each call appends one entry with a UTC timestamp, the subject, a "to" array of {email,
        /// name} objects and the status text ("OK" or "FAILED" in AlertAsync).
        /// </summary>
        private void payloadLogEmail(JArray jEmails, List<KeyValuePair<string, string>> recipients, string subject, string status)
        {
            jEmails.Add(new JObject(
                new JProperty("timestamp", DateTime.UtcNow),
                new JProperty("subject", subject),
                new JProperty("to", recipients.Select(r => new JObject(
                    new JProperty("email", r.Key),
                    new JProperty("name", r.Value)
                    )).ToList()),
                new JProperty("status", status)
            ));
        }

        private void payloadLogInfo(JArray jLogs, string message)
        {
            jLogs.Add(new JObject(
                new JProperty("timestamp", DateTime.UtcNow),
                new JProperty("message", message),
                new JProperty("severity", "info")));
        }

        private void payloadLogDebug(JArray jLogs, string message)
        {
            jLogs.Add(new JObject(
                new JProperty("timestamp", DateTime.UtcNow),
                new JProperty("message", message),
                new JProperty("severity", "debug")));
        }

        /// <summary>
        /// Appends one error entry and nests the exception and its inner exceptions under it, in
        /// the same exception/exception layout that AlertAsync uses for the whole payload.
        /// </summary>
        private void payloadLogError(JArray jLogs, string message, Exception exception)
        {
            var jLog = new JObject(
                new JProperty("timestamp", DateTime.UtcNow),
                new JProperty("message", message),
                new JProperty("severity", "error")
            );

            jLogs.Add(jLog);

            var currentException = exception;
            var currentJLog = jLog;
            while (currentException != null)
            {
                var nextJException = new JObject(
                    new JProperty("type", currentException.GetType().FullName),
                    new JProperty("message", currentException.Message),
                    new JProperty("stackTrace", currentException.StackTrace)
                );
                currentJLog.Add(new JProperty("exception", nextJException));
                currentJLog = nextJException;
                currentException = currentException.InnerException;
            }
        }
        /// <summary>
        /// Checks and then sets the static flag, so the helper is registered by the first
        /// constructor call only.
        /// </summary>
        public static void RegisterLocal()
        {
            if (!isRegistered)
            {
                register_GetTestResultParameter();
                isRegistered = true;
            }
        }

        private static void register_GetTestResultParameter()
        {
            // Usable in templates as {{TestResultParameter "Key1"}}. A call with zero or several
            // arguments throws a HandlebarsException when the template is rendered, not when it is
            // compiled.
            Handlebars.RegisterHelper("TestResultParameter", (output, context, param) =>
            {
                if (param.Length != 1)
                {
                    throw new HandlebarsException("{{TestResultParameter}} helper must have exactly one argument");
                }
                // The render context is the object passed to the compiled template, which
                // AlertAsync always passes as EmailScriptGlobals.
                var scriptContext = context as VELVERO.BrameLia.Server.Engine.Alerts.Handlers.EmailScriptGlobals;
                var key = param[0] as string;
                object parameterVal = scriptContext.GetTestResultParameter(key);
                // A null lookup result writes nothing, so the placeholder renders as empty text.
                if (parameterVal != null)
                {
                    output.Write(parameterVal);
                }
            }
            );
        }
    }
}
