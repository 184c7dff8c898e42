/*
 * Runs pipes built from YAML through IPipeEngine on a host whose MassTransit bus is running, and
 * checks the outcome through the log, the bus messages and the stored artifacts. RunningHost
 * starts the app before any pipe is built, and when the test's await using ends it stops the app,
 * disposes the host and clears the bus's static log context. Each greeting test puts a fresh tag
 * into the first names, and GreetingsAsync keeps only log messages ending in that tag, so
 * greetings from other runs in the same process are ignored. Bus messages arrive asynchronously,
 * so Until polls for them before they are asserted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MassTransit;
using Microsoft.Extensions.DependencyInjection;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Messages;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Logging;
using VELVERO.BrameLia.Server.Engine.Services;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class PipeTests
    {
        [Fact]
        public async Task APipeFromYamlRunsEveryStageAndJobInOrderOnTheBus()
        {
            await using var host = await RunningHost.StartAsync();
            var states = new ConcurrentQueue<(PipeProcessState, PipeProcessState)>();
            var completed = new ConcurrentQueue<string>();
            // A receive endpoint with a unique name collects every pipe state change and completed
            // activity published during the run; awaiting Ready makes sure it listens before the
            // pipe starts.
            var listener = host.Bus.ConnectReceiveEndpoint("pipe-tests-" + Guid.NewGuid().ToString("n"), e =>
            {
                e.Handler<IPipeProcessStateChangedMessage>(c => { states.Enqueue((c.Message.PreviousState, c.Message.CurrentState)); return Task.CompletedTask; });
                e.Handler<IActivityCompletedMessage>(c => { completed.Enqueue(c.Message.ActivityName); return Task.CompletedTask; });
            });
            await listener.Ready;
            var tag = Guid.NewGuid().ToString("n");
            var pipeEngine = host.Start.Resolve<IPipeEngine>();

            // Stage first has two jobs, the second chaining Delay and SayHello, and stage second
            // has one job: four activities and three greetings in all.
            var pipe = await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes($@"
name: greetings
stages:
  - stage: first
    jobs:
      - job: one
        activities:
          - activity: SayHello
            inputs:
              firstname: Ada{tag}
      - job: two
        activities:
          - activity: Delay
            inputs:
              duration: 00:00:00.050
          - activity: SayHello
            inputs:
              firstname: Grace{tag}
  - stage: second
    jobs:
      - job: three
        activities:
          - activity: SayHello
            inputs:
              firstname: Linus{tag}
"));
            var validation = await pipeEngine.ValidatePipeAsync(pipe);
            // RunPipeAsync returns a result whose state is checked straight away, so it completes
            // only once the pipe has been finalized.
            var run = await pipeEngine.RunPipeAsync(pipe);

            Assert.False(validation.HasErrors);
            Assert.Equal(new[] { "first", "second" }, validation.StageValidationResults.Select(s => s.Name).ToArray());
            Assert.Equal(PipeProcessState.Finalized, run.State);
            // Grace follows Ada even though job two waits 50 ms before its greeting, and Linus
            // from stage second comes last in the log.
            Assert.Equal(new[] { "Ada", "Grace", "Linus" }, await GreetingsAsync(host.Start, tag));
            // Two state changes and four completed activities are expected; Until gives them about
            // ten seconds to arrive.
            await Until(() => states.Count == 2 && completed.Count == 4);
            // Ordering by the new state makes the assertion independent of the order in which the
            // messages arrived.
            Assert.Equal(new[] { (PipeProcessState.New, PipeProcessState.Running), (PipeProcessState.Running, PipeProcessState.Finalized) }, states.OrderBy(s => s.Item2).ToArray());
            // Activity names are sorted alphabetically because messages from different jobs need
            // not arrive in run order.
            Assert.Equal(new[] { "Delay", "SayHello", "SayHello", "SayHello" }, completed.OrderBy(n => n).ToArray());
        }

        [Fact]
        public async Task APipeWithAValidationErrorDoesNotRunAnyStage()
        {
            await using var host = await RunningHost.StartAsync();
            var tag = Guid.NewGuid().ToString("n");
            var pipeEngine = host.Start.Resolve<IPipeEngine>();
            // The SayHello of stage second has no inputs, which validation reports as INPUT_ERROR
            // on that activity.
            var pipe = await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes($@"
stages:
  - stage: first
    jobs:
      - job: one
        activities:
          - activity: SayHello
            inputs:
              firstname: Ada{tag}
  - stage: second
    jobs:
      - job: two
        activities:
          - activity: SayHello
"));

            var validation = await pipeEngine.ValidatePipeAsync(pipe);

            Assert.True(validation.HasErrors);
            Assert.Equal("INPUT_ERROR", validation.StageValidationResults[1].JobValidationResults[0].ActivityValidationResults[0].Errors.Single().Code);
            // The whole run is refused, and the empty greeting list below shows that stage first
            // did not run either, although it was valid.
            await Assert.ThrowsAsync<Exception>(() => pipeEngine.RunPipeAsync(pipe));
            Assert.Empty(await GreetingsAsync(host.Start, tag));
        }

        [Fact]
        public async Task AnInstallWithWarningsRunsOnlyWhenAllWarningsAreAccepted()
        {
            await using var host = await RunningHost.StartAsync();
            var suiteService = host.Start.Resolve<ISuiteService>();
            // A suite with the same global id and name already exists, so installing it again with
            // Overwrite produces a validation warning rather than an error.
            await suiteService.CreateSuiteAsync("nightly", "suite.nightly", "", "// old");
            var pipeEngine = host.Start.Resolve<IPipeEngine>();
            var pipe = await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes(@"
stages:
  - stage: install
    jobs:
      - job: suites
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Suite
              globalId: suite.nightly
              name: nightly
              controlScript: // new
              conflictResolution: Overwrite
"));

            var validation = await pipeEngine.ValidatePipeAsync(pipe);
            // Running without AllWarningsAccepted, and then with it set to false, both fail with
            // different messages; the unchanged control script shows that neither attempt wrote
            // the suite.
            var refused = await Assert.ThrowsAsync<Exception>(() => pipeEngine.RunPipeAsync(pipe));
            var unaccepted = await Assert.ThrowsAsync<Exception>(() => pipeEngine.RunPipeAsync(pipe, Accept(false)));
            Assert.Equal("// old", (await suiteService.GetSuiteByNameAsync("nightly")).ControlScript);
            // Only with AllWarningsAccepted set to true is the suite overwritten with the new
            // control script.
            await pipeEngine.RunPipeAsync(pipe, Accept(true));

            Assert.True(validation.HasWarnings);
            Assert.Contains("AllWarningsAccepted parameter is not present", refused.Message);
            Assert.Contains("not accepted", unaccepted.Message);
            Assert.Equal("// new", (await suiteService.GetSuiteByNameAsync("nightly")).ControlScript);
        }

        [Fact]
        public async Task JobsWithoutActivitiesAreSkippedAndTheNextStageRuns()
        {
            await using var host = await RunningHost.StartAsync();
            var tag = Guid.NewGuid().ToString("n");
            var pipeEngine = host.Start.Resolve<IPipeEngine>();
            // Jobs empty and none declare no activities; the run must still finalize and greet
            // from both stages.
            var pipe = await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes($@"
stages:
  - stage: first
    jobs:
      - job: empty
      - job: one
        activities:
          - activity: SayHello
            inputs:
              firstname: Ada{tag}
      - job: none
  - stage: second
    jobs:
      - job: two
        activities:
          - activity: SayHello
            inputs:
              firstname: Linus{tag}
"));

            var run = await pipeEngine.RunPipeAsync(pipe);

            Assert.Equal(PipeProcessState.Finalized, run.State);
            Assert.Equal(new[] { "Ada", "Linus" }, await GreetingsAsync(host.Start, tag));
        }

        [Fact]
        public async Task ReinstallingATestDeletesTheProbesNoLongerDefined()
        {
            // the test's method TestRules is offered with the licence feature TestCaseRuleAssignment only
            await using var host = await RunningHost.StartAsync(StartHost.Licensed(Feature.TestCaseRuleAssignment));
            var pipeEngine = host.Start.Resolve<IPipeEngine>();
            // Builds the same test install with the given probe YAML appended after probes:; each
            // snippet starts with a newline and is indented deeper than that key, so it forms that
            // key's list.
            string TestPipe(string probes) => @"
stages:
  - stage: install
    jobs:
      - job: tests
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Test
              globalId: test.amounts
              name: Amounts
              method: TestRules
              status: Active
              controlScript: // test
              conflictResolution: Overwrite
              tags: []
              suites: []
              probes:" + probes;
            const string Expected = @"
                - probe: probe.expected
                  name: expected
                  type: static
                  staticType: decimal
                  staticValue: 60.5";
            const string Limit = @"
                - probe: probe.limit
                  name: limit
                  type: static
                  staticType: decimal
                  staticValue: 100";

            await pipeEngine.RunPipeAsync(await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes(TestPipe(Expected + Limit))), Accept(true));
            // The second install lists only probe.expected, and the reinstall with Overwrite
            // removes probe.limit instead of keeping it.
            await pipeEngine.RunPipeAsync(await pipeEngine.BuildPipeFromYamlAsync(Encoding.UTF8.GetBytes(TestPipe(Expected))), Accept(true));

            var testService = host.Start.Resolve<ITestService>();
            var test = await testService.GetTestByNameAsync("Amounts");
            Assert.Equal(new[] { "probe.expected" }, (await testService.GetProbesOfTestAsync(test.TestId)).Select(p => p.GlobalId).ToArray());
        }

        /// <summary>
        /// The pipe run parameter that accepts or rejects the validation warnings.
        /// </summary>
        private static List<ParameterValue> Accept(bool accepted) => new List<ParameterValue> { new ParameterValue { Name = "AllWarningsAccepted", Value = accepted } };

        /// <summary>
        /// The first names that the SayHello activities greeted with the tag, in the order of the log.
        /// </summary>
        private static async Task<string[]> GreetingsAsync(StartHost host, string tag)
        {
            // Reading with count int.MaxValue takes the whole log, not just the latest events.
            var events = await host.Resolve<ILogEngine>().ListLogEventsAsync(count: int.MaxValue);
            // Example with a 32-character tag: "Hello Ada<tag>!" has length 6+3+32+1=42, and
            // Substring(6, 42-7-32) is Substring(6, 3), giving Ada; the 7 covers "Hello " and the
            // closing "!".
            return events.Select(e => e.RenderMessage()).Where(m => m.StartsWith("Hello ") && m.EndsWith(tag + "!"))
                .Select(m => m.Substring(6, m.Length - 7 - tag.Length)).ToArray();
        }

        /// <summary>
        /// Polls every 100 ms up to 100 times, about ten seconds, and returns silently on timeout
        /// so that the caller's assertions report the failure.
        /// </summary>
        internal static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// The start's composition with the host started, so that the MassTransit bus runs; stopped and disposed at the end.
    /// </summary>
    internal sealed class RunningHost : IAsyncDisposable
    {
        /// <summary>
        /// Only StartAsync creates an instance, so Start is always an app that has been started.
        /// </summary>
        private RunningHost(StartHost start)
        {
            Start = start;
        }

        public StartHost Start { get; }

        /// <summary>
        /// Resolved from the app's root services on each access.
        /// </summary>
        public IBus Bus => Start.App.Services.GetRequiredService<IBus>();

        /// <summary>
        /// Without a given StartHost a default one is made; passing one allows a licensed
        /// composition such as the probe test uses.
        /// </summary>
        public static async Task<RunningHost> StartAsync(StartHost start = null)
        {
            start ??= new StartHost();
            await start.App.StartAsync();
            return new RunningHost(start);
        }

        public async ValueTask DisposeAsync()
        {
            // The app, and the bus it hosts, is stopped before the StartHost is disposed.
            await Start.App.StopAsync();
            Start.Dispose();
            // MassTransit keeps its log context in a static; the next start in this process sets its own (DESIGN.md)
            MassTransit.LogContext.Current = null;
        }
    }
}
