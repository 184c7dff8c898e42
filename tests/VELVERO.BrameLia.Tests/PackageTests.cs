/*
 * Covers package import, validation and install. Each test builds a zip in memory holding a
 * manifest, a YAML install pipe, a licence text, scripts and CSV data, and imports it through the
 * package service. The test then either inspects the stored package or installs it by dispatching
 * an InstallPackageCommand and waiting. Installs run on a RunningHost, and reads after them check
 * each artifact the pipe created. Conflicts with existing objects follow each activity's
 * conflictResolution. They are answered with a parameter named after the artifact's global id plus
 * ".Update", together with AllWarningsAccepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine;
using VELVERO.BrameLia.Server.Engine.Commands;
using VELVERO.BrameLia.Server.Engine.Licensing;
using VELVERO.BrameLia.Server.Engine.Packaging;
using VELVERO.BrameLia.Server.Engine.ParameterLists;
using VELVERO.BrameLia.Server.Engine.Scripting;
using VELVERO.BrameLia.Server.Engine.Services;
using VELVERO.BrameLia.Server.Engine.Snippets;
using Xunit;

namespace VELVERO.BrameLia.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Every zip carries this text as LICENSE.txt, and GetLicenseAsync must return it unchanged
        /// as UTF-8 bytes.
        /// </summary>
        private const string Licence = "Permission is granted to use these checks.";

        [Fact]
        public async Task AnImportedPackageKeepsPublisherTranslationsAndLicenceAndAsksForConsent()
        {
            using var host = new StartHost();
            var packageService = host.Resolve<IPackageService>();

            // On an empty database this suite has nothing to conflict with. Validation therefore
            // reports no errors, only the consent the manifest asks for.
            var package = await packageService.ImportPackageAsync(PackageZip(SuitePipe("Fail")));
            var licence = await packageService.GetLicenseAsync(package.PackageId);
            var validation = await packageService.ValidatePackageAsync(package.PackageId, null, default);

            Assert.Equal("1.0.0", package.Version);
            Assert.Equal("Sample Publisher", package.Publisher.Name);
            // The test treats LanguageId 2 as German, matching the manifest's de entries. Putting
            // it first gives the two translations a fixed order.
            Assert.Equal(new[] { "de:Beispielprüfungen", "en:Sample checks" }, package.Translations.OrderBy(t => t.LanguageId == 2 ? 0 : 1).Select(t => (t.LanguageId == 2 ? "de:" : "en:") + t.Name).ToArray());
            Assert.Equal("Orders checks", package.Translations.Single(t => t.LanguageId == 2).Description);
            Assert.Equal(Licence, Encoding.UTF8.GetString(licence.Data));
            // The manifest's consentNeeded: true shows up as LicenseConsentNeeded and is not
            // counted among requests, warnings or errors.
            Assert.True(validation.LicenseConsentNeeded);
            Assert.False(validation.HasErrors || validation.HasWarnings || validation.HasRequests);
        }

        [Fact]
        public async Task InstallingAPackageThroughTheDispatcherInstallsEveryArtifact()
        {
            // the test's method TestRules is offered with the licence feature TestCaseRuleAssignment only
            await using var running = await RunningHost.StartAsync(StartHost.Licensed(Feature.TestCaseRuleAssignment));
            var host = running.Start;
            // FullPipe has two stages. The base stage creates the suite, datasource, snippet,
            // script method, parameter list and instance parameter. The tests stage then creates a
            // test that refers to the suite and datasource through global: references.
            var package = await host.Resolve<IPackageService>().ImportPackageAsync(PackageZip(FullPipe()));

            var validation = await host.Resolve<IPackageService>().ValidatePackageAsync(package.PackageId, null, default);
            // Validation runs before the install, and only its errors are checked here.
            var command = await InstallAsync(host, package.PackageId);

            Assert.Empty(Errors(validation));
            Assert.Null(command.Exception);
            Assert.Equal(CommandStatus.Succeeded, command.Status);
            var suite = await host.Resolve<ISuiteService>().GetSuiteByNameAsync("Orders");
            Assert.Equal("// suite", suite.ControlScript);
            var datasource = await host.Resolve<IDatasourceService>().GetDatasourceByGlobalIdAsync("ds.orders");
            Assert.Equal("orders.csv", datasource.GetProperty("TEXTFILE.FILENAME"));
            var testService = host.Resolve<ITestService>();
            var test = (await testService.GetTestsOfSuiteAsync(suite.SuiteId)).Single();
            Assert.Equal(("Orders are positive", "ACTIVE"), (test.Name, test.Status));
            var probes = await testService.GetProbesOfTestAsync(test.TestId);
            // Probe global ids come from the probe keys of the pipe. They are sorted so that
            // storage order doesn't matter.
            Assert.Equal(new[] { "probe.expected", "probe.orders" }, probes.Select(p => p.GlobalId).OrderBy(g => g).ToArray());
            var rule = (await testService.GetRulesOfTestAsync(test.TestId)).Single();
            // The script is read from scripts/rule.cs in the zip. The pipe sets no fault
            // tolerance, and the test expects 0 with AbsoluteRows.
            Assert.Equal(("= Data(\"amount\").Decimal > 0", 0m, FaultToleranceType.AbsoluteRows), (rule.Script, rule.FaultTolerance, rule.FaultToleranceType));
            // The rule's global:probe.orders must resolve to the id of the probe installed within
            // the same test activity.
            Assert.Equal(probes.Single(p => p.GlobalId == "probe.orders").ProbeId, rule.BoundToProbeId);
            Assert.Equal("SELECT 1", (await host.Resolve<ISnippetManager>().GetSnippetByCodeAsync("ONE")).Body);
            Assert.Equal("Twice", (await host.Resolve<IScriptingManager>().GetScriptMethodByGlobalIdAsync("method.twice")).Name);
            var parameterListManager = host.Resolve<IParameterListManager>();
            var regions = await parameterListManager.GetParameterListByCodeAsync("REGIONS");
            var items = await parameterListManager.GetAllParameterListItemsAsync(regions.ParameterListId);
            // The CSV header names the fields, and Sort keeps the file's row order, so EU comes
            // before US.
            Assert.Equal(new[] { "EU:Europe", "US:Americas" }, items.OrderBy(i => i.Sort).Select(i => i["code"] + ":" + i["label"]).ToArray());
            // The instance parameter's value is stored as JSON under "value". The test expects the
            // pipe's instance default to be instance 1.
            Assert.Equal("EU", (string)JObject.Parse((await host.Resolve<IInstanceService>().GetInstanceParameterByNameAsync(1, "region")).ValueJson)["value"]);
        }

        [Fact]
        public async Task ANewParameterListWithoutPrimaryKeyInstallsItsItems()
        {
            await using var running = await RunningHost.StartAsync();
            var host = running.Start;
            // Unlike FullPipe's list, ParameterListPipe declares no primaryKey, yet both CSV rows
            // must still be installed.
            var package = await host.Resolve<IPackageService>().ImportPackageAsync(PackageZip(ParameterListPipe));

            var command = await InstallAsync(host, package.PackageId);

            Assert.Equal(CommandStatus.Succeeded, command.Status);
            var parameterListManager = host.Resolve<IParameterListManager>();
            var units = await parameterListManager.GetParameterListByCodeAsync("UNITS");
            var items = await parameterListManager.GetAllParameterListItemsAsync(units.ParameterListId);
            Assert.Equal(new[] { "EU:Europe", "US:Americas" }, items.OrderBy(i => i.Sort).Select(i => i["code"] + ":" + i["label"]).ToArray());
        }

        [Fact]
        public async Task OverwritingAParameterListKeepsAFieldWhoseNameDiffersOnlyInCase()
        {
            await using var running = await RunningHost.StartAsync();
            var host = running.Start;
            var parameterListManager = host.Resolve<IParameterListManager>();
            // The existing list has the same global id as the package's list, and its CODE field
            // differs from the pipe's code only in case.
            var existing = await parameterListManager.CreateParameterListAsync("list.units", "UNITS", "Units");
            await parameterListManager.AddParameterListFieldAsync(existing.ParameterListId, "CODE", "", typeof(string), "");
            await parameterListManager.AddParameterListFieldAsync(existing.ParameterListId, "label", "", typeof(string), "");
            var package = await host.Resolve<IPackageService>().ImportPackageAsync(PackageZip(ParameterListPipe));

            // Overwrite replaces the items of the existing list. The assertion reads them back
            // through the lower-case code field, so the field whose name differs only in case must
            // still carry the values.
            var command = await InstallAsync(host, package.PackageId, new List<ParameterValue> { new ParameterValue { Name = "list.units.Update", Value = "Overwrite" }, new ParameterValue { Name = "AllWarningsAccepted", Value = true } });

            Assert.Equal(CommandStatus.Succeeded, command.Status);
            var items = await parameterListManager.GetAllParameterListItemsAsync(existing.ParameterListId);
            Assert.Equal(new[] { "EU:Europe", "US:Americas" }, items.OrderBy(i => i.Sort).Select(i => i["code"] + ":" + i["label"]).ToArray());
        }

        [Fact]
        public async Task AConflictWithFailStopsTheInstallAndAnAnswerToAskResolvesIt()
        {
            await using var running = await RunningHost.StartAsync();
            var host = running.Start;
            var suiteService = host.Resolve<ISuiteService>();
            // This suite has the name Orders but a different global id, so the package's
            // suite.orders meets an existing suite of that name.
            await suiteService.CreateSuiteAsync("Orders", "suite.other", "", "// before");
            var packageService = host.Resolve<IPackageService>();
            var failing = await packageService.ImportPackageAsync(PackageZip(SuitePipe("Fail")));

            var failValidation = await packageService.ValidatePackageAsync(failing.PackageId, null, default);
            // With Fail, validation reports the FAIL error, the command ends Failed, and the
            // existing control script stays as it was.
            var failed = await InstallAsync(host, failing.PackageId);

            Assert.Equal("FAIL", Errors(failValidation).Single().Code);
            Assert.Equal(CommandStatus.Failed, failed.Status);
            Assert.Equal("// before", await SuiteScriptAsync(host, "Orders"));

            var asking = await packageService.ImportPackageAsync(PackageZip(SuitePipe("Ask")));
            // With Ask, validation raises an input request for suite.orders.Update instead of an
            // error.
            var askValidation = await packageService.ValidatePackageAsync(asking.PackageId, null, default);
            var answer = new List<ParameterValue>
            {
                new ParameterValue { Name = "suite.orders.Update", Value = "Overwrite" },
                new ParameterValue { Name = "AllWarningsAccepted", Value = true }
            };
            // Answering Overwrite clears the request but leaves a warning. The install is then
            // allowed through by AllWarningsAccepted.
            var answered = await packageService.ValidatePackageAsync(asking.PackageId, answer, default);
            var installed = await InstallAsync(host, asking.PackageId, answer);

            // The request sits in the only pipe, stage, job and activity of SuitePipe.
            var request = (ActivityValidationInputRequest)askValidation.PipeValidationResults.Single().StageValidationResults.Single().JobValidationResults.Single().ActivityValidationResults.Single().Requests.Single();
            Assert.Equal(("suite.orders.Update", InputType.Selection), (request.ParameterName, request.InputType));
            Assert.Equal((false, true), (answered.HasRequests, answered.HasWarnings));
            Assert.Equal(CommandStatus.Succeeded, installed.Status);
            Assert.Equal("// suite", await SuiteScriptAsync(host, "Orders"));
        }

        /// <summary>
        /// An empty parameter list is used when none is given. The command object is returned after
        /// dispatch so its Status and Exception can be checked.
        /// </summary>
        private static async Task<InstallPackageCommand> InstallAsync(StartHost host, int packageId, List<ParameterValue> parameters = null)
        {
            var command = new InstallPackageCommand { PackageId = packageId, Parameters = parameters ?? new List<ParameterValue>() };
            await host.Resolve<ICommandDispatcher>().DispatchCommandAndWaitAsync(command);
            return command;
        }

        // read in a scope of its own: the installs write through the command's scope
        private static async Task<string> SuiteScriptAsync(StartHost host, string name)
        {
            using var scope = host.Scope();
            return (await scope.Resolve<ISuiteService>().GetSuiteByNameAsync(name)).ControlScript;
        }

        private static IEnumerable<ActivityValidationError> Errors(VELVERO.BrameLia.Server.Engine.Packaging.Validation.PackageValidationResult validation)
        {
            // Flattens the pipe, stage, job and activity results into one sequence of errors.
            // Warnings and requests are left out.
            return validation.PipeValidationResults.SelectMany(p => p.StageValidationResults).SelectMany(s => s.JobValidationResults)
                .SelectMany(j => j.ActivityValidationResults).SelectMany(a => a.Errors);
        }

        /// <summary>
        /// The package zip: one folder holding manifest.yaml, the install pipe install.yaml, LICENSE.txt, scripts/ and data/.
        /// </summary>
        private static MemoryStream PackageZip(string installPipe)
        {
            var files = new Dictionary<string, string>
            {
                ["manifest.yaml"] = Manifest,
                ["install.yaml"] = installPipe,
                ["LICENSE.txt"] = Licence,
                ["scripts/suite.cs"] = "// suite",
                ["scripts/rule.cs"] = "= Data(\"amount\").Decimal > 0",
                ["scripts/twice.cs"] = "public static int Twice(int x) { return 2 * x; }",
                ["data/regions.csv"] = "code,label\nEU,Europe\nUS,Americas\n"
            };
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip is completed.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    // Each entry is nested under sample/. Disposing the writer flushes its text
                    // into the entry before the next entry is created.
                    using var writer = new StreamWriter(archive.CreateEntry("sample/" + file.Key).Open());
                    writer.Write(file.Value);
                }
            }

            // Rewound so the importer reads the zip from its start.
            zip.Position = 0;
            return zip;
        }

        /// <summary>
        /// Gives the package's global id, version, names and description per locale, publisher, and
        /// a custom licence that needs consent. Its install action runs install.yaml from the
        /// package.
        /// </summary>
        private const string Manifest = @"
packageVersion: 1
defaultLocale: en
globalId: bramelia.sample.orders
version: 1.0.0
name:
  en: Sample checks
  de: Beispielprüfungen
description:
  en: Orders checks
icon:
  en: orders.svg
helpUrl:
  en: https://bramelia.example/help/orders
categories:
  - Samples
publisher:
  id: 5b7c2a4e-0d1f-4a2b-9c3d-1234567890ab
  name: Sample Publisher
  url: https://bramelia.example
  logoImage: logo.png
license:
  type: custom
  consentNeeded: true
  path:
    en: package://LICENSE.txt
actions:
  - action: install
    pipe: package://install.yaml
";

        /// <summary>
        /// One stage, job and activity that install suite.orders as Orders. conflictResolution,
        /// such as Fail or Ask, decides what happens on a conflict.
        /// </summary>
        private static string SuitePipe(string conflictResolution) => $@"
stages:
  - stage: install
    jobs:
      - job: suites
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Suite
              globalId: suite.orders
              name: Orders
              controlScript: package://scripts/suite.cs
              conflictResolution: {conflictResolution}
";

        /// <summary>
        /// Declares the fields code and label without a primaryKey, and fills its items from
        /// data/regions.csv.
        /// </summary>
        private const string ParameterListPipe = @"
stages:
  - stage: install
    jobs:
      - job: settings
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: ParameterList
              globalId: list.units
              code: UNITS
              name: Units
              fields:
                - field: code
                  dataType: STRING
                - field: label
                  dataType: STRING
              items: package://data/regions.csv
";

        /// <summary>
        /// Only the dialect id is interpolated, written as the number of DialectType.Csv.
        /// </summary>
        private static string FullPipe() => $@"
name: install
stages:
  - stage: base
    jobs:
      - job: objects
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Suite
              globalId: suite.orders
              name: Orders
              controlScript: package://scripts/suite.cs
          - activity: ArtifactInstaller
            inputs:
              artifactType: Datasource
              globalId: ds.orders
              name: Orders file
              type: Textfile
              dialectId: {(int)DialectType.Csv}
              properties:
                - property: TEXTFILE.FILENAME
                  type: string
                  value: orders.csv
                - property: TEXTFILE.HASHEADER
                  type: boolean
                  value: true
      - job: code
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Snippet
              globalId: snippet.one
              code: ONE
              name: One
              body: SELECT 1
              snippetCategoryId: 1
          - activity: ArtifactInstaller
            inputs:
              artifactType: ScriptMethod
              globalId: method.twice
              body: package://scripts/twice.cs
              imports:
                - System
      - job: settings
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: ParameterList
              globalId: list.regions
              code: REGIONS
              name: Regions
              fields:
                - field: code
                  dataType: STRING
                - field: label
                  dataType: STRING
              primaryKey:
                - code
              items: package://data/regions.csv
          - activity: ArtifactInstaller
            inputs:
              artifactType: InstanceParameter
              globalId: parameter.region
              instance: default
              name: region
              type: String
              value: EU
  - stage: tests
    jobs:
      - job: tests
        activities:
          - activity: ArtifactInstaller
            inputs:
              artifactType: Test
              globalId: test.orders
              name: Orders are positive
              method: TestRules
              status: Active
              controlScript: // test
              tags:
                - orders
              suites:
                - global:suite.orders
              probes:
                - probe: probe.orders
                  name: orders
                  type: dynamic
                  datasource: global:ds.orders
                  query: SELECT * FROM [FILE]
                  extraction: AllRows
                  identityColumn: id
                - probe: probe.expected
                  name: expected
                  type: static
                  staticType: decimal
                  staticValue: 60.5
              rules:
                - rule: rule.positive
                  name: positive amounts
                  probe: global:probe.orders
                  script: package://scripts/rule.cs
";
    }
}
