/*
 * Entry points of the migration engine. They export the stored data as a V200 TestModel, validate
 * model JSON against the V200 schema, count the contents of a model, and produce a MigrationInfo
 * that compares an imported model with the store. Export and migration info each open a child
 * Autofac lifetime scope and resolve a DomainContext from it, so that context lives for one call
 * only. GetMigrationInfoAsync parses the JSON once and records the counts from getModelInfo. It
 * then runs the datasource, suite and test sections here and the snippet, script-method and
 * parameter-list sections from the other part of the class, all appending to one MigrationInfo.
 */
using Autofac;
using VELVERO.BrameLia.Common;
using VELVERO.BrameLia.Server.Domain.Model;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Factories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KellermanSoftware.CompareNetObjects;
using Datasource = VELVERO.BrameLia.Server.Domain.Datasource;
using TestRule = VELVERO.BrameLia.Server.Domain.TestRule;
using ParameterList = VELVERO.BrameLia.Server.Domain.ParameterList;
using Suite = VELVERO.BrameLia.Server.Domain.Suite;
using Snippet = VELVERO.BrameLia.Server.Domain.Snippet;
using ScriptMethod = VELVERO.BrameLia.Server.Domain.ScriptMethod;
using Test = VELVERO.BrameLia.Server.Domain.Test;
using TestModel = VELVERO.BrameLia.Server.Domain.Model.V200.TestModel;
using ModelInfo = VELVERO.BrameLia.Server.Domain.Model.ModelInfo;
using ModelVersion = VELVERO.BrameLia.Server.Domain.Model.ModelVersion;
using EntityFrameworkQueryableExtensions = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    using DomainContext = Server.Domain.DomainContext;

    /// <summary>
    /// Provides migration functionality for <see cref="Server.Domain.Model.V200.TestModel"/> models.
    /// </summary>
    public partial class MigrationEngine : IMigrationEngine
    {
        #region fields

        /// <summary>
        /// Parent scope from which each operation opens its own child scope to resolve a
        /// DomainContext.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;
        private readonly ILogger logger;

        #endregion

        #region construction and destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationEngine" /> class.
        /// </summary>
        public MigrationEngine(ILifetimeScope lifetimeScope, ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
        }

        #endregion

        #region methods

        /// <summary>
        /// Builds the export model synchronously and wraps it in a completed task. Each collection
        /// is read into memory before the child scope is disposed, so the returned model holds no
        /// live query. Soft-deleted datasources, tests, probes, rules, snippets, script methods and
        /// parameter lists are filtered out.
        /// </summary>
        public Task<TestModel> ExportAsync()
        {
            using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<Server.Domain.DomainContext>();
                // CreatedAt is taken in UTC, and ModelVersion is written as the fixed string
                // "2.8.0".
                var exportModel = new TestModel
                    { CreatedAt = DateTime.UtcNow, Application = "BrameLia", ApplicationVersion = new AppInfo().VersionString, ModelVersion = "2.8.0" };
                exportModel.Datasources = domainContext.Datasources.Where(ds => !ds.IsDeleted).Select(ds => Server.Domain.Model.V200.Datasource.FromDomainObject(ds)).AsNoTracking().ToList();
                // Parameters are loaded together with each test. Probes, their dynamic and static
                // details and test rules are loaded as flat lists and passed whole to
                // Test.FromDomainObject for every test.
                var tests = domainContext.Tests.Include(t => t.Parameters).Where(t => !t.IsDeleted).AsNoTracking().ToList();
                var probes = domainContext.Probes.Where(p => !p.IsDeleted).AsNoTracking().ToList();
                var probesDynamic = domainContext.DynamicProbes.Where(p => !p.IsDeleted).AsNoTracking().ToList();
                var probesStatic = domainContext.StaticProbes.Where(p => !p.IsDeleted).AsNoTracking().ToList();
                var testRules = domainContext.TestRules.Where(tr => !tr.IsDeleted).AsNoTracking().ToList();
                exportModel.Tests = tests.Select(t => Server.Domain.Model.V200.Test.FromDomainObject(t, probes, probesDynamic, probesStatic, testRules)).ToList();
                // EF Core translates Contains over the in-memory list of test ids into an IN
                // filter.
                var suiteTests = domainContext.SuiteTests.Where(st => tests.Select(t => t.TestId).Contains(st.TestId)).AsNoTracking().ToList(); // only the suitetests for the exported tests
                // Each suite is mapped with the filtered suiteTests list, so links to tests
                // outside the export are not carried along.
                exportModel.Suites = domainContext.Suites.Select(s => Server.Domain.Model.V200.Suite.FromDomainObject(s, suiteTests)).AsNoTracking().ToList();
                // ToList runs the query before FromDomainObject, so the mapping happens in memory
                // rather than being translated to SQL.
                exportModel.Snippets = domainContext.Snippets.Where(s => !s.IsDeleted).AsNoTracking().ToList().Select(s => Server.Domain.Model.V200.Snippet.FromDomainObject(s)).ToList();
                exportModel.ScriptMethods = domainContext.ScriptMethods.Where(s => !s.IsDeleted).AsNoTracking().ToList().Select(s => Server.Domain.Model.V200.ScriptMethod.FromDomainObject(s)).ToList();
                 // Fields and Items are loaded with each list, and soft-deleted items are dropped
                 // in memory before mapping. Because the query is AsNoTracking, replacing Items on
                 // these entities does not mark anything for saving.
                 exportModel.ParameterLists = domainContext.ParameterLists.Include(pl => pl.Fields).Include(pl=> pl.Items).Where(pl => !pl.IsDeleted).AsNoTracking().ToList().Select(pl =>
                 {
                     pl.Items = pl.Items.Where(i => !i.IsDeleted).ToList();
                     return pl;
                 }).Select(pl => Server.Domain.Model.V200.ParameterList.FromDomainObject(pl)).ToList();
                return Task.FromResult(exportModel);
            }
        }

        /// <summary>
        /// Returns true when the V200 schema reports no errors for json. Each error text is
        /// appended to messages when the caller passes a list. A null list is accepted, and
        /// validity is then still decided by the error count. Exceptions from loading the schema or
        /// from validation reach the caller.
        /// </summary>
        public async Task<bool> ValidateJsonAsync(string json, IList<string> messages)
        {
            try
            {
                var schema = await this.GetSchemaAsync(ModelVersion.V200);
                IList<string> errorMessages = schema.Validate(json).Select(error => error.ToString()).ToList();
                var isValid = errorMessages.Count == 0;
                if (messages != null && errorMessages != null)
                {
                    foreach (var errorMessage in errorMessages)
                    {
                        messages.Add(errorMessage);
                    }
                }
                return isValid;
            }
            catch (Exception)
            {
                throw;
            }
        }
       
        public async Task<ModelInfo> GetModelInfoAsync(string json)
        {
            // The factory's result is cast to the V200 TestModel with as before it is summarised.
            var model = await TestModelFactory.GetTestModelFromJsonAsync(json) as TestModel;
            return this.getModelInfo(model);
        }
        
        /// <summary>
        /// Counts come straight from the model's collections. Probes and rules are summed across
        /// tests; for example, two tests with three and one probes give ProbesCount 4.
        /// </summary>
        private ModelInfo getModelInfo(TestModel model)
        {
            var info = new Server.Domain.Model.V200.ModelInfo()
            {
                ModelVersion = model.ModelVersion,
                DataSourcesCount = model.Datasources.Count,
                SuitesCount = model.Suites.Count,
                TestsCount = model.Tests.Count,
                ProbesCount = model.Tests.SelectMany(t => t.Probes).Count(),
                TestRulesCount = model.Tests.SelectMany(t => t.Rules).Count(),
                SnippetsCount = model.Snippets.Count,
                ParameterListsCount = model.ParameterLists.Count, 
                ScriptMethodsCount = model.ScriptMethods.Count
            };
            return info;
        }

        /// <summary>
        /// Produces the full migration preview for json. The DomainContext comes from a child scope
        /// that is disposed when the method returns.
        /// </summary>
        public async Task<MigrationInfo> GetMigrationInfoAsync(string json)
        {
            using (var innerLifetimeScope = this.lifetimeScope.BeginLifetimeScope())
            {
                var domainContext = innerLifetimeScope.Resolve<Server.Domain.DomainContext>();
                var model = await TestModelFactory.GetTestModelFromJsonAsync(json) as TestModel;
                var modelInfo = this.getModelInfo(model);
                var result = new MigrationInfo { ModelInfo = modelInfo };

                // Section order sets message order in result.Messages: datasources first, then
                // suites, then tests with their probes, parameters and rules, then snippets,
                // script methods and parameter lists.
                this.getMigrationInfoForDatasources(model, result, domainContext);
                this.getMigrationInfoForSuites(model, result, domainContext);
                this.getMigrationInfoForTests(model, result, domainContext);
                this.getMigrationInfoForSnippets(model, result, domainContext);
                this.getMigrationInfoForScriptMethods(model, result, domainContext);
                this.getMigrationInfoForParameterLists(model, result, domainContext);

                return result;
            }
        }


        /// <summary>
        /// Datasource report. getExistingDatasources is called with includeDeleted false, so only
        /// non-deleted stored datasources can match a model datasource.
        /// </summary>
        private void getMigrationInfoForDatasources(TestModel model, MigrationInfo info, DomainContext domainContext)
        {
            var datasourcesComparer = new CompareLogic();
            datasourcesComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "DatasourceId" });
            // different test model version can have different datasource types
            datasourcesComparer.Config.IgnoreObjectTypes = true;

            foreach (var dsTuple in this.getExistingDatasources(model, domainContext, false))
            {
                // Matched datasources are keyed by the model id and named by the model Name.
                var message = new MigrationMessage { SubjectType = SubjectType.Datasource, SubjectId = dsTuple.Item1.Id.ToString(), SubjectName = dsTuple.Item1.Name };
                info.Messages.Add(message);

                if (datasourcesComparer.Compare(dsTuple.Item1, dsTuple.Item2).AreEqual)
                {
                    message.MessageType = MessageType.Info;
                    message.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    message.MessageType = MessageType.Warning;
                    message.MigrationMessageType = MigrationMessageType.Update;
                }
            }

            // Model datasources with no stored match become Add messages.
            this.getNewDatasources(model, domainContext, false).ForEach(p =>
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Datasource, SubjectId = p.Id.ToString(), SubjectName = p.Name, MessageType = MessageType.Info, MigrationMessageType = MigrationMessageType.Add };
                info.Messages.Add(message);
            });

            // Stored datasources not in the model become Delete warnings keyed by DatasourceId.
            this.getMissingDatasources(model, domainContext, false).ForEach(p =>
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Datasource, SubjectId = p.DatasourceId.ToString(), SubjectName = p.Name, MessageType = MessageType.Warning, MigrationMessageType = MigrationMessageType.Delete };
                info.Messages.Add(message);
            });
        }

        /// <summary>
        /// Suite report. Tests is ignored, so a change in suite membership alone still reports
        /// AreEqual.
        /// </summary>
        private void getMigrationInfoForSuites(TestModel model, MigrationInfo info, DomainContext domainContext)
        {
            var suitesComparer = new CompareLogic();
            suitesComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "SuiteId", "Tests", "CreatedAt" });
            suitesComparer.Config.IgnoreObjectTypes = true;
            // Lets the comparer record up to 100 differences instead of stopping at the first;
            // only AreEqual is read here.
            suitesComparer.Config.MaxDifferences = 100;

            foreach (var suiteTuple in this.getExistingSuites(model, domainContext))
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Suite, SubjectId = suiteTuple.Item1.Id.ToString(), SubjectName = suiteTuple.Item1.Name };
                info.Messages.Add(message);

                if (suitesComparer.Compare(suiteTuple.Item1, suiteTuple.Item2).AreEqual)
                {
                    message.MessageType = MessageType.Info;
                    message.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    message.MessageType = MessageType.Warning;
                    message.MigrationMessageType = MigrationMessageType.Update;
                }
            }

            this.getNewSuites(model, domainContext).ForEach(p =>
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Suite, SubjectId = p.Id.ToString(), SubjectName = p.Name, MessageType = MessageType.Info, MigrationMessageType = MigrationMessageType.Add };
                info.Messages.Add(message);
            });

            this.getMissingSuites(model, domainContext).ForEach(p =>
            {
                // Suites missing from the model are reported by their domain SuiteId and stored
                // Name.
                var message = new MigrationMessage { SubjectType = SubjectType.Suite, SubjectId = p.SuiteId.ToString(), SubjectName = p.Name, MessageType = MessageType.Warning, MigrationMessageType = MigrationMessageType.Delete };
                info.Messages.Add(message);
            });
        }

        /// <summary>
        /// Test report. The verdict for each matched test combines its own fields with the flags
        /// returned by the probe, parameter and rule sections.
        /// </summary>
        private void getMigrationInfoForTests(TestModel model, MigrationInfo info, DomainContext domainContext)
        {
            var testsComparer = new CompareLogic();
            // Probes, Parameters and Rules are judged by the per-test sections, and
            // IssueProcessing is checked separately below.
            testsComparer.Config.MembersToIgnore.AddRange(new List<string> { "Id", "TestId", "Probes", "Parameters", "Rules", "CreatedAt", "IssueProcessing" });
            testsComparer.Config.IgnoreObjectTypes = true;

            foreach (var testTuple in this.getExistingTests(model, domainContext, false))
            {
                // The test's message is added before its child messages, so it comes first in the
                // list, but its type is set only after the children have been evaluated.
                var message = new MigrationMessage { SubjectType = SubjectType.Test, SubjectId = testTuple.Item1.Id.ToString(), SubjectName = testTuple.Item1.Name };
                info.Messages.Add(message);

                // All three child sections run before the verdict, and each appends its own
                // messages whatever the outcome.
                var hasProbeChanges = this.getMigrationInfoForProbes(testTuple.Item1, testTuple.Item2, info, domainContext);
                var hasParameterChanges = this.getMigrationInfoForParameters(testTuple.Item1, testTuple.Item2, info, domainContext);
                var hasRuleChanges = this.getMigrationInfoForTestRules(testTuple.Item1, testTuple.Item2, info, domainContext);

                // IssueProcessing is compared by hand, with the stored value cast to int to match
                // the model's value. For example, a stored IssueProcessing whose underlying value
                // is 2 matches a model value of 2. Any true child flag makes the test Update even
                // when its own fields are equal.
                if (testsComparer.Compare(testTuple.Item1, testTuple.Item2).AreEqual
                    && !hasProbeChanges
                    && !hasParameterChanges
                    && !hasRuleChanges
                    && testTuple.Item1.IssueProcessing == (int)testTuple.Item2.IssueProcessing
                    )
                {
                    message.MessageType = MessageType.Info;
                    message.MigrationMessageType = MigrationMessageType.AreEqual;
                }
                else
                {
                    message.MessageType = MessageType.Warning;
                    message.MigrationMessageType = MigrationMessageType.Update;
                }
            }

            // Tests only in the model become Add messages; their probes, parameters and rules are
            // not reported separately.
            this.getNewTests(model, domainContext, false).ForEach(p =>
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Test, SubjectId = p.Id.ToString(), SubjectName = p.Name, MessageType = MessageType.Info, MigrationMessageType = MigrationMessageType.Add };
                info.Messages.Add(message);
            });

            // Stored tests absent from the model become Delete warnings keyed by TestId.
            this.getMissingTests(model, domainContext, false).ForEach(p =>
            {
                var message = new MigrationMessage { SubjectType = SubjectType.Test, SubjectId = p.TestId.ToString(), SubjectName = p.Name, MessageType = MessageType.Warning, MigrationMessageType = MigrationMessageType.Delete };
                info.Messages.Add(message);
            });
        }

        #endregion
    }
}
