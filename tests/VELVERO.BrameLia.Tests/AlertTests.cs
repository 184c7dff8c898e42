/*
 * Integration tests for the alerting engine. Each test starts a host, builds a small CSV-backed
 * pair of tests and creates an alert from the static graph and handler helpers. It then runs
 * executions and checks what reached a local receiver and what the action log recorded. Two
 * loopback receivers, one for HTTP posts and one for SMTP, collect deliveries on background tasks
 * into blocking queues, and the test thread drains them with a 30 second timeout. Handler work
 * finishes asynchronously, so log rows are polled for, and "nothing more arrived" is checked by
 * waiting a short fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using MimeKit;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Alerts;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Make;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.PowerAutomate;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Script;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Webhook;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class AlertTests
    {
        /// <summary>
        /// Three data rows, so a COUNT(*) over this file gives 3; TestsAsync builds its passing and
        /// failing probes around that number.
        /// </summary>
        private const string Orders = "id,amount\n1,10.5\n2,20\n3,30\n";

        /// <summary>
        /// An HTTP receiver on 127.0.0.1 that records the JSON posted to it and answers with <see cref="StatusCode"/>.
        /// </summary>
        private sealed class LoopbackHttp : IDisposable
        {
            /// <summary>
            /// Started in the constructor and stopped in Dispose; stopping it makes the pending
            /// GetContextAsync throw, which ends the serve loop.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Filled by the serve loop and drained by Next and AnyWithin. Each entry holds the
            /// request path without its surrounding slashes, the HTTP method and the body parsed as
            /// a JSON object.
            /// </summary>
            private readonly BlockingCollection<(string Path, string Method, JObject Body)> requests = new BlockingCollection<(string, string, JObject)>();

            public LoopbackHttp()
            {
                // HttpListener needs a concrete port in its prefix, so a free one is found first
                // by binding a probe socket to port 0.
                var port = freePort();
                // The base URL ends with a slash. Tests append a segment such as "test" to tell
                // handlers apart, and because serveAsync trims slashes that request's Path reads
                // "test"; the bare URL gives an empty Path.
                Url = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serving runs in the background for the receiver's whole life; the constructor
                // returns as soon as the listener is started.
                Task.Run(serveAsync);
            }

            public string Url { get; }

            /// <summary>
            /// Read anew for each request, so a test can change the reply between deliveries, as
            /// the first test does to show that a 204 still counts as success.
            /// </summary>
            public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

            public (string Path, string Method, JObject Body) Next()
            {
                // Blocks for up to 30 seconds and fails the test if nothing was queued; requests
                // come out in arrival order.
                Assert.True(requests.TryTake(out var request, TimeSpan.FromSeconds(30)), "Nothing was posted to the receiver.");
                return request;
            }

            /// <summary>
            /// Takes one request if any arrives within the wait. Tests call it after draining the
            /// expected posts to prove that no extra one came.
            /// </summary>
            public bool AnyWithin(TimeSpan wait) => requests.TryTake(out _, wait);

            private async Task serveAsync()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        // A failed wait, as when Dispose stops the listener, ends the loop and
                        // lets the background task complete instead of throwing.
                        return;
                    }

                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        // The request is queued before the reply is sent, so once the handler sees
                        // its status code the test can already take the body.
                        requests.Add((context.Request.Url.AbsolutePath.Trim('/'), context.Request.HttpMethod, JObject.Parse(reader.ReadToEnd())));
                    }

                    context.Response.StatusCode = (int)StatusCode;
                    context.Response.Close();
                }
            }

            private static int freePort()
            {
                // Port 0 lets the OS choose a free port; the probe is stopped at once so that the
                // HttpListener can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
            }

            public void Dispose()
            {
                listener.Stop();
                listener.Close();
            }
        }

        /// <summary>
        /// An SMTP receiver on 127.0.0.1 (no TLS, no authentication) that keeps the messages delivered to it.
        /// </summary>
        private sealed class LoopbackSmtp : IDisposable
        {
            /// <summary>
            /// Bound to port 0 so the OS picks a free port; Port reads the actual one after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// One MimeMessage per DATA section, parsed from the received text, in delivery order.
            /// </summary>
            private readonly BlockingCollection<MimeMessage> messages = new BlockingCollection<MimeMessage>();

            public LoopbackSmtp()
            {
                listener.Start();
                Task.Run(acceptAsync);
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public MimeMessage Next()
            {
                // Uses the same 30 second wait and arrival order as the HTTP receiver.
                Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(30)), "No mail was delivered to the receiver.");
                return message;
            }

            private async Task acceptAsync()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Each connection is served on its own task, which is not awaited, so the
                    // accept loop keeps taking new connections.
                    _ = Task.Run(() => serve(client));
                }
            }

            private void serve(TcpClient client)
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // Latin-1 maps each byte to one char and back, so message bytes pass through
                    // the reader and into MimeMessage.Load unchanged.
                    var reader = new StreamReader(stream, Encoding.Latin1);
                    // SMTP lines end in CRLF, and each reply must go out at once because the
                    // client waits for it before sending its next command.
                    var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
                    // The greeting is sent before anything is read, since an SMTP client waits for
                    // it first.
                    writer.WriteLine("220 127.0.0.1 ESMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only the verb before the first space decides the reply; for example,
                        // "MAIL FROM:<x>" is handled as MAIL.
                        switch (line.Split(' ')[0].ToUpperInvariant())
                        {
                            case "DATA":
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                var data = new StringBuilder();
                                // Collects lines until one holds a single dot, the end-of-data
                                // marker, or until the connection closes.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    // Undoes dot-stuffing: a line sent as "..x" is stored as ".x".
                                    // Every line gets its CRLF back.
                                    data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                                }
                                // Queued before the 250 reply, so the message is already in the
                                // queue when the client learns it was accepted.
                                messages.Add(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
                                writer.WriteLine("250 OK");
                                break;
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                return;
                            // Every other command, such as EHLO, MAIL or RCPT, gets a plain 250,
                            // so the client is offered no extensions, no TLS and no
                            // authentication.
                            default:
                                writer.WriteLine("250 OK");
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Stopping the listener makes the pending accept throw, which ends acceptAsync;
            /// connections already being served are not closed here.
            /// </summary>
            public void Dispose()
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// A trigger graph of one group whose rules must all match.
        /// </summary>
        internal static JObject Graph(params (string Field, object Value)[] rules)
        {
            // The outer group and the single inner group both use AND, and each rule compares with
            // EQ. For example, Graph(("EVENTGROUP", "ISSUES")) yields one group with one rule,
            // which is the first clause of the script asserted in the issue test.
            return new JObject
            {
                ["operator"] = "AND",
                ["groups"] = new JArray(new JObject
                {
                    ["operator"] = "AND",
                    ["rules"] = new JArray(rules.Select(r => new JObject { ["field"] = r.Field, ["comparator"] = "EQ", ["value"] = JToken.FromObject(r.Value) }))
                })
            };
        }

        /// <summary>
        /// Matches the end of an execution with the given scope and outcome. The four fixed rules
        /// come first and any extra rules follow, so Finished("SUITE", "FAILED", ("SUITE", 5))
        /// gives five EQ rules in one AND group.
        /// </summary>
        internal static JObject Finished(string scope, string outcome, params (string Field, object Value)[] rules)
        {
            return Graph(new[] { ("EVENTGROUP", (object)"EXECUTION"), ("EVENT", "EXECUTIONFINISHED"), ("EVENTSCOPE", scope), ("OUTCOME", outcome) }.Concat(rules).ToArray());
        }

        internal static AlertHandler Handler<THandler>(params (string Name, string Value)[] properties)
        {
            // A handler is identified by the full name of its implementation type, which is also
            // the value the action log rows carry in AlertHandlerType.
            var handler = new AlertHandler { HandlerType = typeof(THandler).FullName };
            foreach (var (name, value) in properties)
            {
                // Properties are set in the order given.
                handler.SetProperty(name, value);
            }

            return handler;
        }

        /// <summary>
        /// Only the URL and method are set, and the method is always POST here, which the first
        /// test checks on the received request.
        /// </summary>
        internal static AlertHandler Webhook(string url) => Handler<WebhookAlertHandlerImplementation>(("Url", url), ("Method", "POST"));

        internal static Task<Alert> AlertAsync(StartHost host, JObject graph, params AlertHandler[] handlers)
        {
            // The name gets a random 32-hex-digit suffix, so several alerts in one host have
            // distinct names. The single trigger holds the graph as JSON text, and the tests read
            // the generated Script back from it.
            return host.Resolve<IAlertsEngine>().CreateAlertAsync(new Alert
            {
                Name = "alert " + Guid.NewGuid().ToString("n"),
                Description = "",
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                Triggers = new List<AlertTrigger> { new AlertTrigger { Graph = graph.ToString() } },
                Handlers = handlers.ToList()
            }, CancellationToken.None);
        }

        /// <summary>
        /// Waits until the action log holds the number of rows.
        /// </summary>
        internal static async Task<List<AlertActionLog>> LogsAsync(StartHost host, int count)
        {
            // Polls every 100 ms. When i reaches 300 (about 30 seconds of waits) it returns
            // whatever it found, so the caller's count assertion reports the shortfall.
            for (var i = 0; ; i++)
            {
                // Each poll resolves the context from a new scope, which is disposed before the
                // delay.
                using (var scope = host.Scope())
                {
                    // Ordered by id, so the first test can compare the rows with the posts in the
                    // order they arrived.
                    var logs = scope.Resolve<DomainContext>().AlertActionLogs.OrderBy(l => l.AlertActionLogId).ToList();
                    // Returns as soon as at least the wanted count exists; any extra rows come
                    // back too, and tests that need exactly one row use Assert.Single.
                    if (logs.Count >= count || i == 300)
                    {
                        return logs;
                    }
                }

                await Task.Delay(100);
            }
        }

        private static async Task<(Test Passing, Test Failing)> TestsAsync(StartHost host)
        {
            var datasource = await Given.CsvDatasourceAsync(host, "orders", Orders, "id:INT32,amount:DECIMAL");
            // The probe counts rows (3). The test compared with "SELECT 3" is the one treated as
            // passing and the one compared with "SELECT 4" as failing, as the FAILED status
            // asserted in the first test bears out.
            var passing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 3");
            var failing = await Given.TestAsync(host, "ExactEqual", datasource, ProbeExtraction.FirstCell, "SELECT COUNT(*) FROM [FILE]", "SELECT 4");
            return (passing, failing);
        }

        [Fact]
        public async Task AnAlertIsCreatedReadUpdatedAndDeletedAndFiresWhileItsGraphMatches()
        {
            // Declared before the host, so the host is disposed first and the receiver after it.
            using var http = new LoopbackHttp();
            using var host = StartHost.Licensed(Feature.WebhookAlerts);
            var (passing, failing) = await TestsAsync(host);
            var alertsEngine = host.Resolve<IAlertsEngine>();

            var created = await AlertAsync(host, Finished("TESTSTANDALONE", "FAILED"), Webhook(http.Url));
            var read = await alertsEngine.GetAlertByIdAsync(created.AlertId);
            // The script is captured now, before the graph is replaced below, so the later
            // assertion checks the script made from the original graph.
            var script = read.Triggers.Single().Script;
            // The passing run must not post. If it did, the next request taken would be its own
            // and the failing test id check would fail.
            await Given.ExecutionAsync(host, passing.TestId);
            await Given.ExecutionAsync(host, failing.TestId);
            var failed = http.Next();
            // Later replies are 204, so the success status asserted for both log rows shows that a
            // 2xx other than 200 also counts as success.
            http.StatusCode = HttpStatusCode.NoContent;

            // With the outcome switched to SUCCESSFUL, the failing run goes first and only the
            // passing run should post.
            read.Triggers.Single().Graph = Finished("TESTSTANDALONE", "SUCCESSFUL").ToString();
            await alertsEngine.UpdateAlertAsync(read, CancellationToken.None);
            await Given.ExecutionAsync(host, failing.TestId);
            await Given.ExecutionAsync(host, passing.TestId);
            var succeeded = http.Next();

            // After deletion the passing run must post nothing, which the two-second silence check
            // below confirms.
            await alertsEngine.DeleteAlertAsync(created.AlertId);
            await Given.ExecutionAsync(host, passing.TestId);

            Assert.Equal("(EventGroup == EventGroups.Execution) && (Event == Events.ExecutionFinished) && (EventScope == EventScopes.TestStandalone) && (Outcome == Outcome.Failed)", script);
            Assert.Equal(("POST", "EXECUTION", "EXECUTIONFINISHED", "TESTSTANDALONE"), (failed.Method, (string)failed.Body["message"]["eventGroup"], (string)failed.Body["message"]["event"], (string)failed.Body["message"]["eventScope"]));
            Assert.Equal(failing.TestId, (int)failed.Body["message"]["tests"].Single()["testId"]);
            Assert.Equal("FAILED", ((string)failed.Body["message"]["testResults"].Single()["status"]).ToUpper());
            Assert.Equal(passing.TestId, (int)succeeded.Body["message"]["tests"].Single()["testId"]);
            Assert.Empty(await alertsEngine.GetAllAlertsAsync(true));
            Assert.False(http.AnyWithin(TimeSpan.FromSeconds(2)));
            var logs = await LogsAsync(host, 2);
            // The alertActionId in each posted body must equal the AlertActionId of the matching
            // log row, in the same order.
            Assert.Equal(new[] { (string)failed.Body["alertActionId"], (string)succeeded.Body["alertActionId"] }, logs.Select(l => l.AlertActionId.ToString()));
            Assert.All(logs, l => Assert.Equal((AlertActionLogStatus.Success, typeof(WebhookAlertHandlerImplementation).FullName), (l.Status, l.AlertHandlerType)));
        }

        [Fact]
        public async Task AnAlertFiresWhenIssuesAreCreatedAndModified()
        {
            using var http = new LoopbackHttp();
            using var host = StartHost.Licensed(Feature.WebhookAlerts, Feature.IssueTracking);
            var test = await IssueTests.FailingTestAsync(host);
            // The second group ORs CREATED and MODIFIED, and the outer AND joins it to the
            // event-group rule, as the asserted script shows.
            var graph = Graph(("EVENTGROUP", "ISSUES"));
            ((JArray)graph["groups"]).Add(new JObject
            {
                ["operator"] = "OR",
                ["rules"] = new JArray(new JObject { ["field"] = "EVENT", ["comparator"] = "EQ", ["value"] = "CREATED" }, new JObject { ["field"] = "EVENT", ["comparator"] = "EQ", ["value"] = "MODIFIED" })
            });
            var alert = await AlertAsync(host, graph, Webhook(http.Url));

            // This one execution must produce two posts, a CREATED and then a MODIFIED
            // ("attached"); closing the first issue later adds a third MODIFIED post.
            await Given.ExecutionAsync(host, test.TestId);
            var created = http.Next().Body["message"];
            var attached = http.Next().Body["message"];
            var issues = IssueTests.AllIssues(host);
            await host.Resolve<IIssueService>().SetIssueStatusAsync(issues[0].IssueId, IssueStatus.Closed);
            var closed = http.Next().Body["message"];

            Assert.Equal("(EventGroup == EventGroups.Issues) && (Event == Events.Created || Event == Events.Modified)", alert.Triggers.Single().Script);
            Assert.Equal(("ISSUES", "CREATED", "MODIFIED", "MODIFIED"), ((string)created["eventGroup"], (string)created["event"], (string)attached["event"], (string)closed["event"]));
            Assert.Equal(issues.Select(i => i.Identifier).OrderBy(i => i), created["issues"].Select(i => (string)i["identifier"]).OrderBy(i => i));
            // The posted ids are sorted before comparing while the issue list is not, so this
            // holds only if AllIssues returns issues in ascending id order.
            Assert.Equal(issues.Select(i => i.IssueId), attached["issues"].Select(i => (long)i["issueId"]).OrderBy(i => i));
            Assert.Equal((issues[0].IssueId, "CLOSED"), ((long)closed["issues"].Single()["issueId"], (string)closed["issues"].Single()["status"]));
        }

        [Fact]
        public async Task AlertsOnASuiteFireForItsRunAndForTheTestsInIt()
        {
            using var http = new LoopbackHttp();
            using var host = StartHost.Licensed(Feature.WebhookAlerts);
            var (passing, failing) = await TestsAsync(host);
            var suite = await host.Resolve<ISuiteService>().CreateSuiteAsync("nightly", "", "ExecuteActiveTests();");
            foreach (var test in new[] { passing, failing })
                await host.Resolve<ITestService>().AddTestToSuiteAsync(test.TestId, suite.SuiteId);
            // Both alerts are limited to this suite by an extra SUITE rule and post to different
            // paths, so each request can be told apart by its Path.
            await AlertAsync(host, Finished("TESTINSUITE", "FAILED", ("SUITE", suite.SuiteId)), Webhook(http.Url + "test"));
            await AlertAsync(host, Finished("SUITE", "FAILED", ("SUITE", suite.SuiteId)), Webhook(http.Url + "suite"));

            var command = new ExecuteSuiteCommand { SuiteId = suite.SuiteId, RunType = RunTypeEnum.Manual };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            // ToDictionary throws on a repeated key, so the two posts must be one per path, in
            // either order.
            var requests = new[] { http.Next(), http.Next() }.ToDictionary(r => r.Path, r => r.Body["message"]);

            Assert.Null(command.Exception);
            Assert.Equal(("TESTINSUITE", failing.TestId, suite.SuiteId), ((string)requests["test"]["eventScope"], (int)requests["test"]["tests"].Single()["testId"], (int)requests["test"]["suite"]["suiteId"]));
            // The suite post carries statistics of 2 executed, 1 successful and 1 failed.
            Assert.Equal(("SUITE", suite.SuiteId, 2, 1, 1), ((string)requests["suite"]["eventScope"], (int)requests["suite"]["suite"]["suiteId"], (int)requests["suite"]["statistics"]["executedCount"], (int)requests["suite"]["statistics"]["successfulCount"], (int)requests["suite"]["statistics"]["failedCount"]));
            // The passing test in the suite matches neither alert, so no third post may arrive.
            Assert.False(http.AnyWithin(TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public async Task AnEmailAlertMailsItsTemplatesWithTheResultToEachRecipient()
        {
            using var smtp = new LoopbackSmtp();
            using var host = StartHost.Licensed(Feature.Alerting);
            var instanceService = host.Resolve<IInstanceService>();
            // The mail settings are stored on instance 1 and point at the loopback receiver's
            // port.
            var instance = await instanceService.GetInstanceAsync(1);
            instance.SmtpHost = "127.0.0.1";
            instance.SmtpPort = smtp.Port;
            instance.EmailSenderName = "Data Tests";
            instance.EmailSenderAddress = "tests@example.org";
            await instanceService.UpdateInstanceSettings(instance);
            var (_, failing) = await TestsAsync(host);
            // The subject and body use {{...}} placeholders filled from the event, the result
            // workbook is attached, and each of the two recipients gets a separate mail.
            var email = new AlertHandler
            {
                HandlerType = typeof(EmailAlertHandlerImplementation).FullName,
                ConfigurationXml = new XDocument(new XElement("Configuration",
                    new XElement("Subject", "{{Test.Name}}: {{Outcome}}"),
                    new XElement("Body", "<p>{{Environment.DisplayName}}: {{Statistics.FailedCount}} of {{Statistics.ExecutedCount}} failed, dear {{ToName}}</p>"),
                    new XElement("AttachTestResultXLSX", "1"),
                    new XElement("Recipients",
                        new XElement("Recipient", new XAttribute("name", "Ops"), new XAttribute("address", "ops@example.org")),
                        new XElement("Recipient", new XAttribute("name", "Dev"), new XAttribute("address", "dev@example.org")))))
            };
            await AlertAsync(host, Finished("TESTSTANDALONE", "FAILED"), email);

            var result = await Given.ExecutionAsync(host, failing.TestId);
            // One mail per recipient, in the order the recipients are listed.
            var mails = new[] { smtp.Next(), smtp.Next() };

            Assert.Equal(new[] { "ops@example.org", "dev@example.org" }, mails.Select(m => m.To.Mailboxes.Single().Address));
            Assert.All(mails, m => Assert.Equal(("Data Tests", "tests@example.org", $"{failing.Name}: Failed"), (m.From.Mailboxes.Single().Name, m.From.Mailboxes.Single().Address, m.Subject)));
            // The second mail is checked because ToName differs per recipient. The body also shows
            // the environment name "default" and 1 failed out of 1 executed.
            Assert.Equal("<p>default: 1 of 1 failed, dear Dev</p>", mails[1].HtmlBody);
            var attachment = (MimePart)mails[0].Attachments.Single();
            Assert.Equal("Testresults.xlsx", attachment.FileName);
            using (var xlsx = new MemoryStream())
            {
                attachment.Content.DecodeTo(xlsx);
                // The attachment must open as a real workbook whose first sheet is named Overview.
                Assert.Equal("Overview", new XSSFWorkbook(new MemoryStream(xlsx.ToArray())).GetSheetAt(0).SheetName);
            }
            var log = Assert.Single(await LogsAsync(host, 1));
            // The log payload has one entry per mail, and both must have status OK.
            Assert.Equal((AlertActionLogStatus.Success, 2), (log.Status, log.Payload["emails"].Count(e => (string)e["status"] == "OK")));
            Assert.Equal(TestResultStatusEnum.Failed, (TestResultStatusEnum)result.StatusId);
        }

        [Fact]
        public async Task AScriptAlertRunsItsScriptOverTheEvent()
        {
            // No features are passed to Licensed here.
            using var host = StartHost.Licensed();
            var (_, failing) = await TestsAsync(host);
            // a customized trigger whose script gives no bool is skipped, and the alerts after it are still evaluated
            await host.Resolve<IAlertsEngine>().CreateAlertAsync(new Alert { Name = "customized", Description = "", IsActive = true, CreatedAt = DateTime.UtcNow, Triggers = new List<AlertTrigger> { new AlertTrigger { IsCustomized = true, Script = "1" } }, Handlers = new List<AlertHandler>() }, CancellationToken.None);
            // The handler script uses the same event values as the email templates, but through C#
            // interpolation; its LogInfo line ends up in the action log payload.
            await AlertAsync(host, Finished("TESTSTANDALONE", "FAILED"), Handler<ScriptAlertHandlerImplementation>(("Script", "LogInfo($\"{Test.Name} {Outcome} {Statistics.FailedCount} of {Statistics.ExecutedCount}\");")));

            await Given.ExecutionAsync(host, failing.TestId);

            var log = Assert.Single(await LogsAsync(host, 1));
            Assert.Equal((AlertActionLogStatus.Success, typeof(ScriptAlertHandlerImplementation).FullName), (log.Status, log.AlertHandlerType));
            // For a test named X the expected message is "X Failed 1 of 1".
            Assert.Equal($"{failing.Name} Failed 1 of 1", (string)log.Payload["logs"].Single()["message"]);
        }

        [Fact]
        public async Task EachHandlerIsAllowedByTheFeatureItRequires()
        {
            using var http = new LoopbackHttp();
            using (var unlicensed = new StartHost())
            {
                // A host without the WebhookAlerts feature refuses to create an alert with a
                // webhook handler, and the exception names that feature in Scope.
                var refused = await Assert.ThrowsAsync<NotLicensedException>(() => AlertAsync(unlicensed, Finished("TESTSTANDALONE", "FAILED"), Webhook(http.Url)));
                Assert.Equal(nameof(Feature.WebhookAlerts), refused.Scope);
            }

            using var host = StartHost.Licensed(Feature.WebhookAlerts, Feature.PowerAutomateIntegration);
            var (_, failing) = await TestsAsync(host);
            // Three handlers on one alert, each posting to its own path.
            await AlertAsync(host, Finished("TESTSTANDALONE", "FAILED"),
                Handler<MakeAlertHandlerImplementation>(("Url", http.Url + "make")),
                Handler<PowerAutomateAlertHandlerImplementation>(("Url", http.Url + "powerautomate")),
                Webhook(http.Url + "webhook"));
            // the feature checked again when the action runs
            ((TestLicensingContext)host.Resolve<ILicensingContext>()).AvailableFeatures.Remove(Feature.WebhookAlerts);

            // Only two posts are expected, because the webhook action is refused when it runs.
            await Given.ExecutionAsync(host, failing.TestId);
            var posted = new[] { http.Next(), http.Next() };

            Assert.Equal(new[] { "make", "powerautomate" }, posted.Select(p => p.Path).OrderBy(p => p));
            Assert.All(posted, p => Assert.Equal(failing.TestId, (int)p.Body["message"]["tests"].Single()["testId"]));
            var logs = await LogsAsync(host, 3);
            var refusedLog = Assert.Single(logs, l => l.AlertHandlerType == typeof(WebhookAlertHandlerImplementation).FullName);
            // The refused action is logged as Fail, with AttemptNumber holding the
            // PermanentlyFailed state value.
            Assert.Equal((AlertActionLogStatus.Fail, AlertActionStates.PermanentlyFailed), (refusedLog.Status, refusedLog.AttemptNumber));
            Assert.Contains("WebhookAlerts", (string)refusedLog.Payload["exception"]["message"]);
            // A one-second wait confirms that the webhook never posts late.
            Assert.False(http.AnyWithin(TimeSpan.FromSeconds(1)));
        }

        [Theory]
        [InlineData("webhook", AlertActionLogStatus.Fail, "500")]
        [InlineData("script", AlertActionLogStatus.Fail, "boom")]
        [InlineData("email", AlertActionLogStatus.Error, "SMTP-configuration")]
        public async Task AHandlerThatFailsIsLoggedAsFailed(string kind, AlertActionLogStatus expected, string message)
        {
            // The receiver answers 500; only the webhook case sends to it.
            using var http = new LoopbackHttp { StatusCode = HttpStatusCode.InternalServerError };
            using var host = StartHost.Licensed(Feature.WebhookAlerts, Feature.Alerting);
            var (_, failing) = await TestsAsync(host);
            // The email case has one recipient and no subject or body, in a host whose instance
            // SMTP settings this test never sets.
            var handler = kind switch
            {
                "webhook" => Webhook(http.Url),
                "script" => Handler<ScriptAlertHandlerImplementation>(("Script", "throw new Exception(\"boom\");")),
                _ => new AlertHandler
                {
                    HandlerType = typeof(EmailAlertHandlerImplementation).FullName,
                    ConfigurationXml = new XDocument(new XElement("Configuration", new XElement("Recipients", new XElement("Recipient", new XAttribute("name", "Ops"), new XAttribute("address", "ops@example.org")))))
                }
            };
            await AlertAsync(host, Finished("TESTSTANDALONE", "FAILED"), handler);

            await Given.ExecutionAsync(host, failing.TestId);

            // One log row, whose status is Fail for the webhook and script cases and Error for the
            // email case.
            var log = Assert.Single(await LogsAsync(host, 1));
            Assert.Equal(expected, log.Status);
            var exception = log.Payload["exception"];
            var messages = new List<string>();
            // Exceptions are stored nested, each inner one under its parent's "exception" key. The
            // loop walks the chain to its end, so the expected text, such as "500" from the HTTP
            // reply, may sit at any level.
            for (; exception != null; exception = exception["exception"])
                messages.Add((string)exception["message"]);
            Assert.Contains(messages, m => m.Contains(message));
        }
    }
}
