/*
 * Manages tests together with their probes, rules, parameters and suite links, and reads test
 * results and runs, all through one shared DomainContext. Every write method persists its changes
 * with SaveChangesAsync, except SetParametersOfTestAsync, which uses SaveChanges. Deletion is
 * mostly soft: entities get IsDeleted and DeletedAt, and most reads skip IsDeleted rows, while
 * suite links and orphaned parameters are removed from their tables. The write methods lean on the
 * read helpers: GetTestByIdAsync throws NotExistsException for a missing test by default,
 * GetProbeByIdAsync throws for a missing probe, and GetProbesOfTestAsync supplies the lists used
 * for name checks and active-probe counts. Method implementations are resolved from the Autofac
 * container by the method's UniqueName to read probe limits and parameter definitions. Whether
 * that container is present also decides whether probe creation runs inside a database
 * transaction.
 */
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using VELVERO.BrameLia.Server.Engine.Methods;
using VELVERO.BrameLia.Server.Engine.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Server.Engine.Services
{
    /// <summary>
    /// A service that provides business functionality around the test entity in a BrameLia system.
    /// </summary>
    public class TestService : ITestService
    {
        /// <summary>
        /// Resolves keyed IMethodImplementation instances by method UniqueName. Whether it is
        /// non-null is also what makes the probe-creation methods open a database transaction.
        /// </summary>
        private readonly IComponentContext componentContext;
        /// <summary>
        /// Shared EF Core context for every query and save. Entities loaded by one method and
        /// changed by another are written by whichever SaveChangesAsync call comes next on this
        /// instance, because change tracking carries across calls.
        /// </summary>
        private DomainContext domainContext;
        /// <summary>
        /// Supplies Method entities by ID for activation, test creation and update, and parameter
        /// syncing.
        /// </summary>
        private readonly IMethodService methodService;
        /// <summary>
        /// Used by the two suite-link methods to look up the suite before touching SuiteTests.
        /// </summary>
        private readonly ISuiteService suiteService;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestService"/> class.
        /// </summary>
        /// <param name="componentContext">The component context available for injection.</param>
        /// <param name="domainContext">The domain context available for injection.</param>
        /// <param name="methodService">The method service available for injection.</param>
        /// <param name="suiteService">The suite service available for injection.</param>
        public TestService(IComponentContext componentContext, DomainContext domainContext, IMethodService methodService, ISuiteService suiteService)
        {
            this.componentContext = componentContext;
            this.domainContext = domainContext;
            this.methodService = methodService;
            this.suiteService = suiteService;
        }

        /// <inheritdoc />
        public Task<List<Test>> GetAllTestsAsync()
        {
            // Returns every test that is not soft-deleted, including inactive tests and templates.
            // The query runs synchronously and its result is wrapped in a completed task.
            return Task.FromResult(domainContext.Tests
                                                .Where(t => !t.IsDeleted)
                                                .ToList());
        }

        /// <inheritdoc />
        public Task<List<Test>> GetTestsAsync(params int[] testIds)
        {
            // Only IDs that match a non-deleted test appear in the result. Unknown or deleted IDs
            // are dropped without an error, and an empty argument list yields an empty list.
            return Task.FromResult(domainContext.Tests
                                                .Where(t => !t.IsDeleted &&
                                                       testIds.Contains(t.TestId))
                                                .ToList());
        }

        /// <summary>
        /// Shared by GetTestsOfSuiteAsync and CountTestsOfSuiteAsync. The suiteId acts as a
        /// selector: -1 and -2 are special values handled before any suite lookup.
        /// </summary>
        private IQueryable<Test> getTestsOfSuite(int suiteId)
        {
            // -1 selects all non-deleted tests, regardless of suite membership, as a database-side
            // query.
            if (suiteId == -1)
            {
                return domainContext.Tests
                                    .Where(t => !t.IsDeleted);
            }
            else if (suiteId == -2)
            {
                // -2 selects tests that have no suite link. The distinct linked test IDs are first
                // loaded into memory and then used as a NOT IN filter, so a test linked to any
                // suite is excluded.
                var assignments = domainContext.SuiteTests.Select(st => st.TestId).Distinct().ToList();
                return domainContext.Tests
                                    .Where(t => !t.IsDeleted && !assignments.Contains(t.TestId));
            }
            else
            {
                // For a real suite ID, the suite is loaded with its SuiteTest links and their
                // tests, and the filtering happens in memory. AsQueryable only wraps that list, so
                // a later Count or ToList runs in memory rather than in the database.
                return domainContext.Suites
                                    .Include(s => s.Tests)
                                    .ThenInclude(st => st.Test)
                                    .FirstOrDefault(s => s.SuiteId.Equals(suiteId))
                                    .Tests.Select(t => t.Test).Where(t => !t.IsDeleted)
                                    .AsQueryable();
            }
        }

        /// <inheritdoc />
        public Task<List<Test>> GetTestsOfSuiteAsync(int suiteId)
        {
            // Materializes the selector result. For -1 and -2 this executes the database query;
            // for a suite ID it copies the already loaded list.
            return Task.FromResult(getTestsOfSuite(suiteId).ToList());
        }

        /// <inheritdoc />
        public async Task<int> CountTestsOfSuiteAsync(int suiteId)
        {
            // Counts with the same selection rules as GetTestsOfSuiteAsync. For example, a suite
            // linked to three tests, one of them soft-deleted, yields 2.
            return getTestsOfSuite(suiteId).Count();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        public Task<Test> GetTestByIdAsync(int testId, bool throwOnError = true)
        {
            // Soft-deleted tests are treated as absent, so a deleted test's ID yields null or
            // NotExistsException.
            Test test = domainContext.Tests.FirstOrDefault(ds => ds.TestId.Equals(testId) && !ds.IsDeleted);

            // With throwOnError false, a missing test returns null instead. Because the method is
            // not async, the exception is raised at the call itself rather than stored in the
            // returned task; awaiting callers see it the same way.
            if (test == null && throwOnError)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(test);
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given global ID.</exception>
        public Task<Test> GetTestByGlobalIdAsync(string globalId, bool throwOnError = true)
        {
            // Same lookup as GetTestByIdAsync, but matched on GlobalId among non-deleted tests,
            // with the same throwOnError behaviour.
            Test test = domainContext.Tests.FirstOrDefault(ds => ds.GlobalId.Equals(globalId) && !ds.IsDeleted);

            if (test == null && throwOnError)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(test);
        }

        /// <inheritdoc />
        public Task<Test> GetTestByNameAsync(string name, bool throwOnError = true)
        {
            // Matches the exact Name as given, without trimming, among non-deleted tests. The
            // first match is returned if several exist.
            Test test = domainContext.Tests.FirstOrDefault(ds => ds.Name.Equals(name) && !ds.IsDeleted);

            if (test == null && throwOnError)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(test);
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        /// <exception cref="TooManyProbesException">Thrown when too many probes are assigned to this test.</exception>
        /// <exception cref="TooLessProbesException">Thrown when not enough probes are assigned to this test.</exception>
        public async Task<Test> ActivateTestAsync(int testId)
        {
            // Called with throwOnError left at true, so a missing or deleted test already raises
            // NotExistsException here.
            Test test = await GetTestByIdAsync(testId);

            if (test == null)
            {
                throw new NotExistsException();
            }

            // An already active test is returned unchanged, without re-checking its probes or
            // saving.
            if (!test.IsActive)
            {
                Method method = await methodService.GetMethodByIdAsync(test.MethodId);
                // The method implementation is looked up in the container under the method's
                // UniqueName. It supplies the probe limits the test must satisfy before
                // activation.
                IMethodImplementation methodImpl = componentContext.ResolveKeyed<IMethodImplementation>(method.UniqueName);
                // Null limits mean unbounded: 0 as the minimum and int.MaxValue as the maximum.
                // For example, MinProbesCount 2 and MaxProbesCount null with one active probe
                // fails the minimum check and throws TooLessProbesException.
                int minProbesCount = methodImpl.MinProbesCount ?? 0;
                int maxProbesCount = methodImpl.MaxProbesCount ?? int.MaxValue;

                var probes = await GetProbesOfTestAsync(testId);
                // Only active, non-deleted probes count toward the limits; inactive probes are
                // ignored.
                int activeProbes = probes.Count(p => p.IsActive);

                if (activeProbes > maxProbesCount)
                {
                    throw new TooManyProbesException();
                }

                if (activeProbes < minProbesCount)
                {
                    throw new TooLessProbesException();
                }

                // The flag is set only after both checks pass, so a failed activation leaves the
                // test inactive and unsaved.
                test.IsActive = true;
                await domainContext.SaveChangesAsync();
            }

            return test;
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        public async Task<Test> DeactivateTestAsync(int testId)
        {
            // A missing or deleted test throws NotExistsException from the lookup. An already
            // inactive test is returned without a save.
            Test test = await GetTestByIdAsync(testId);

            if (test == null)
            {
                throw new NotExistsException();
            }

            if (test.IsActive)
            {
                test.IsActive = false;
                await domainContext.SaveChangesAsync();
            }

            return test;
        }

        /// <inheritdoc />
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name"/> is null.</exception>
        /// <exception cref="NotExistsException">Thrown when no method exists with the given ID.</exception>
        /// <exception cref="AlreadyExistsException">Thrown when another test with the same name already exists.</exception>
        public Task<Test> CreateTestAsync(string name, string description, string documentationUrl, Guid methodId, string tags, bool isTemplate = false)
        {
            // Delegates with a null global ID, which skips the global-ID uniqueness check in the
            // full overload.
            return CreateTestAsync(null, name, description, documentationUrl, methodId, tags, isTemplate);
        }

        /// <inheritdoc />
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name"/> is null.</exception>
        /// <exception cref="NotExistsException">Thrown when no method exists with the given ID.</exception>
        /// <exception cref="AlreadyExistsException">Thrown when another test with the same name already exists.</exception>
        public async Task<Test> CreateTestAsync(string globalId, string name, string description, string documentationUrl, Guid methodId, string tags, bool isTemplate = false)
        {
            // A null, empty or whitespace-only name is rejected with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Validate uniqueness of name
            if (domainContext.Tests.Count(s => s.Name.Equals(name) && !s.IsDeleted) > 0)
            {
                // The name is compared as given, before trimming, against non-deleted tests only,
                // so the name of a soft-deleted test can be reused.
                throw new AlreadyExistsException();
            }

            // Validate the distribfunction param
            Method method = await methodService.GetMethodByIdAsync(methodId);

            // A missing method is reported with its ID in the message. The method's own MethodId
            // is what gets stored on the test.
            if (method == null)
            {
                throw new NotExistsException($"A method with the ID {methodId} doesn't exist!");
            }

            // Make sure tags are never null
            if (tags == null)
            {
                tags = "";
            }

            // Validate uniquness of global id, if not null
            if (!string.IsNullOrWhiteSpace(globalId))
            {
                // Global IDs must be unique across all non-deleted tests. Existing rows with a
                // blank global ID are skipped by the first condition.
                var globalIdExists = await domainContext.Tests.AnyAsync(t => !string.IsNullOrWhiteSpace(t.GlobalId) && t.GlobalId.Equals(globalId) && !t.IsDeleted);

                if (globalIdExists == true)
                {
                    throw new AlreadyExistsException("Another test with the globalId '" + globalId + "' already exists!");
                }
            }

            // Create test
            Test test = new Test
            {
                GlobalId = globalId,
                IsTemplate = isTemplate,
                Name = name.Trim(),
                Description = (description ?? "").Trim(),
                DocumentationUrl = documentationUrl ?? "",
                MethodId = method.MethodId,
                Tags = (tags ?? "").Trim(),

                // Default value is an empty invocation
                ControlScript = "// Execute test\r\nawait ExecuteAsync();",
                Status = TestStatus.Approved.ToString(),
                IssueProcessing = IssueProcessingMode.QualityDefect,
                IsActive = false,
                IsDeleted = false,
                CreatedAt = DateTime.UtcNow
            };

            // New tests start inactive, with the default control script, Approved status stored as
            // the enum member name, and QualityDefect issue processing. After the save the entity
            // carries its database key, which callers use from the returned instance.
            domainContext.Tests.Add(test);
            await domainContext.SaveChangesAsync();

            return test;
        }

        /// <inheritdoc />
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="name"/> is null.</exception>
        /// <exception cref="AlreadyExistsException">Thrown when another test with the same name already exists.</exception>
        /// <exception cref="NotExistsException">Thrown when no test or method exists with the given ID.</exception>
        public async Task<Test> UpdateTestAsync(int testId, string name, string description, string documentationUrl, Guid methodId,
                                                string controlScript, string tags, TestStatus status, IssueProcessingMode issueProcessing,
                                                string globalId = null, bool isTemplate = false)
        {
            // Same name precondition as creation. The uniqueness check below excludes the test
            // being updated, so keeping the current name passes.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Validate uniqueness of the name
            if (domainContext.Tests.Count(s => s.Name.Equals(name) && !s.TestId.Equals(testId) && !s.IsDeleted) > 0)
            {
                throw new AlreadyExistsException();
            }

            // Get the db entity
            Test test = await GetTestByIdAsync(testId);

            if (test == null)
            {
                throw new NotExistsException();
            }

            // The method is resolved after the test lookup, so an unknown test ID is reported
            // before an unknown method ID.
            Method method = await methodService.GetMethodByIdAsync(methodId);

            // Validate existence of the method
            if (method == null)
            {
                throw new NotExistsException($"A method with the ID {methodId} doesn't exist!");
            }

            // Update test
            test.Name = name.Trim();
            test.Description = (description ?? "").Trim();
            test.DocumentationUrl = documentationUrl ?? "";
            test.IsTemplate = isTemplate;
            test.MethodId = method.MethodId;
            // The control script is stored exactly as given, with no trimming or null
            // substitution, unlike description and tags.
            test.ControlScript = controlScript;
            test.Tags = (tags ?? "").Trim();
            // Status is stored as the upper-cased enum name; for example, a member named Approved
            // becomes APPROVED.
            test.Status = status.ToString().ToUpper();
            test.IssueProcessing = issueProcessing;

            // Set global id only if not null
            if (!string.IsNullOrWhiteSpace(globalId))
            {
                // A blank globalId leaves the stored global ID as it is, so this method cannot
                // clear an existing one.
                test.GlobalId = globalId;
            }

            // Save the changes
            await domainContext.SaveChangesAsync();

            return test;
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test or suite exists with the given ID.</exception>
        public async Task DeleteTestAsync(int testId)
        {
            // Soft-deletes the test together with its probes, their static or dynamic detail rows
            // and its rules, and removes its suite links. Nothing is persisted until the single
            // SaveChangesAsync at the end, so all these changes are written together. Test
            // parameters are not touched.
            Test test = await GetTestByIdAsync(testId);

            if (test == null)
            {
                throw new NotExistsException();
            }

            // Find all suite-Tests with the testId
            List<SuiteTest> suiteTests = domainContext.SuiteTests.Where(st => st.TestId.Equals(testId)).ToList();

            // Remove them all
            if (suiteTests.Count > 0)
            {
                // Suite links have no delete flag here and are removed from the table.
                domainContext.RemoveRange(suiteTests);
            }

            // Find all probes of test
            var probes = domainContext.Probes.Where(p => p.TestId.Equals(testId));

            // Delete static/dynamic probes
            await probes.ForEachAsync(p =>
            {
                // The probe type is compared upper-cased, so 'dynamic' and 'Dynamic' both hit the
                // first case. A type matching neither case leaves only the base probe to be
                // flagged in the next loop.
                switch (p.Type.ToUpper())
                {
                    case "DYNAMIC":
                        DynamicProbe dp = domainContext.DynamicProbes.SingleOrDefault(dyn => dyn.ProbeId == p.ProbeId);
                        dp.DeletedAt = DateTime.UtcNow;
                        dp.IsDeleted = true;
                        break;
                    case "STATIC":
                        StaticProbe sp = domainContext.StaticProbes.SingleOrDefault(stat => stat.ProbeId == p.ProbeId);
                        sp.DeletedAt = DateTime.UtcNow;
                        sp.IsDeleted = true;
                        break;
                }
            });

            // Set all probes deleted
            await probes.ForEachAsync(p =>
            {
                // The probes query is enumerated a second time. It returns the tracked entities,
                // so the flags set here are saved with everything else.
                p.IsDeleted = true;
                p.DeletedAt = DateTime.UtcNow;
            });

            // Delete all testrules
            await domainContext.TestRules.Where(tr => tr.TestId.Equals(testId))
                        .ForEachAsync(tr =>
                        {
                            tr.IsDeleted = true;
                            tr.DeletedAt = DateTime.UtcNow;
                        });

            // Delete the test
            test.DeletedAt = DateTime.UtcNow;
            // The test itself is flagged last; together with the earlier changes it is written in
            // the one save below.
            test.IsDeleted = true;

            // Save the changes
            await domainContext.SaveChangesAsync();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        public async Task<Test> CopyTestAsync(int testId)
        {
            // Context without change tracking, see https://docs.microsoft.com/de-de/ef/core/querying/tracking
            Test test = await domainContext.Tests
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.TestId.Equals(testId) && !t.IsDeleted);

            // Missing or deleted tests cannot be copied. The copy reuses this untracked instance,
            // so every field except those reset below is carried over, including IsActive, Status
            // and ControlScript.
            if (test == null)
            {
                throw new NotExistsException();
            }

            // Reset copied test
            test.TestId = 0;

            // Ensure unique name, to do so append a (n) where n corresponds to the occurence of the same name
            bool unique = false;
            // Numbering starts at 1, and each taken name costs one more count query. For example,
            // copying 'Load' when 'Load (1)' exists but 'Load (2)' does not yields 'Load (2)'.
            // Copying 'Load (1)' itself yields 'Load (1) (1)'.
            int num = 1;
            string newName = "";

            // The loop ends at the first suffix not used by a non-deleted test, so names of
            // soft-deleted tests may be reused.
            while (!unique)
            {
                newName = $"{test.Name} ({num})";

                // Does not exist, save is valid, go!
                if (domainContext.Tests.Count(t => t.Name.Equals(newName) && !t.IsDeleted) == 0)
                {
                    unique = true;
                }

                num++;
            }

            test.Name = newName;

            // Reset global id and isTemplate for copied test
            test.GlobalId = null;
            // The copy gets no global ID, since global IDs are checked for uniqueness. It is not a
            // template, even if the source was.
            test.IsTemplate = false;

            // Because the instance is untracked and has TestId 0, Add marks it as new. The save
            // right after gives the copy its own TestId, which the probe, rule, link and parameter
            // copies below need.
            domainContext.Tests.Add(test);

            // Assign new ids!
            await domainContext.SaveChangesAsync();

            // 1) Get all probes, copy them. Each probe has a new ID now!
            // Probes, Static/-DynamicProbes require additional care and are simply torn apart...

            // Holds the mapping of old probeId to new probeId
            Dictionary<int, int> probeIdMapping = new Dictionary<int, int>();

            // Get all probes of origin test
            List<Probe> probes = await domainContext.Probes
                .AsNoTracking()
                .Where(p => p.TestId.Equals(testId) && !p.IsDeleted)
                .ToListAsync();

            // Each probe is saved on its own so that its new key is known before its detail row
            // and its mapping entry are written.
            foreach (Probe probe in probes)
            {
                // The old key is kept before ProbeId is reset to 0. Only non-deleted probes of the
                // source are copied, and they keep their Number, Name and IsActive.
                int oldProbeId = probe.ProbeId;
                probe.ProbeId = 0;
                probe.TestId = test.TestId;
                probe.GlobalId = null;

                // Persist copied probe
                domainContext.Probes.Add(probe);

                // Save changes so the new probe ID is generated
                await domainContext.SaveChangesAsync();

                // Add to mapping
                probeIdMapping.Add(oldProbeId, probe.ProbeId);

                // Detail rows are looked up by the old probe key and rebound to the new one. A
                // probe whose type is neither STATIC nor DYNAMIC keeps only its base row.
                switch (probe.Type.ToUpper())
                {
                    // Adjust Static/-DynamicProbe entity
                    case "STATIC":
                        var staticProbe = await domainContext.StaticProbes
                            .AsNoTracking()
                            .FirstOrDefaultAsync(sp => sp.ProbeId.Equals(oldProbeId) && !sp.IsDeleted);

                        if (staticProbe == null)
                        {
                            // A static probe without a live detail row is still copied as a base
                            // probe. continue moves to the next probe in the foreach, skipping
                            // only the detail copy.
                            continue;
                        }

                        staticProbe.ProbeId = probe.ProbeId;
                        domainContext.StaticProbes.Add(staticProbe);
                        await domainContext.SaveChangesAsync();
                        break;
                    case "DYNAMIC":
                        var dynamicProbe = await domainContext.DynamicProbes
                            .AsNoTracking()
                            .FirstOrDefaultAsync(dp => dp.ProbeId.Equals(oldProbeId) && !dp.IsDeleted);

                        // Same handling as the static case, written as a guard instead of
                        // continue.
                        if (dynamicProbe != null)
                        {
                            dynamicProbe.ProbeId = probe.ProbeId;
                            domainContext.DynamicProbes.Add(dynamicProbe);
                            await domainContext.SaveChangesAsync();
                        }

                        break;
                }
            }

            // 2) Copy all testrules, each is bound to a different probe, adjust the probeid!
            // Testrules should never be bound to another test!
            List<TestRule> testRules = await domainContext.TestRules
                .AsNoTracking()
                .Where(tr => tr.TestId.Equals(testId) && !tr.IsDeleted)
                .ToListAsync();

            // Only non-deleted rules are copied. Each one is saved separately with its key reset
            // and its global ID cleared.
            foreach (TestRule testRule in testRules)
            {
                int oldTestRuleId = testRule.TestRuleId;
                testRule.TestRuleId = 0;
                testRule.TestId = test.TestId;
                testRule.GlobalId = null;

                // For example, a rule bound to old probe 17, whose copy received ID 42, becomes
                // bound to 42. A key missing from the mapping means that probe was not copied.
                if (testRule.BoundToProbeId != null)
                {
                    // Assign mapped probe id, a rule bound to a deleted probe is left unbound!
                    testRule.BoundToProbeId = probeIdMapping.TryGetValue(testRule.BoundToProbeId.Value, out int newProbeId) ? newProbeId : (int?)null;
                }

                // Persist copied rule
                domainContext.TestRules.Add(testRule);

                // Save changes so the new id is generated
                await domainContext.SaveChangesAsync();
            }

            // 3) Copy all Suite-Test relations, because the test is now attached to a suite!
            var suiteTests = await domainContext.SuiteTests
                .AsNoTracking()
                .Where(a => a.TestId.Equals(testId))
                .ToListAsync();

            // The copy joins every suite the source belongs to. The link rows take the new TestId
            // and are saved together in one call.
            foreach (SuiteTest suiteTest in suiteTests)
            {
                suiteTest.TestId = test.TestId;
                domainContext.SuiteTests.Add(suiteTest);
            }

            // Save changes
            await domainContext.SaveChangesAsync();

            // 4) Remap test-method parameters
            var parameters = await domainContext.Parameters
                .AsNoTracking()
                .Where(p => p.TestId.Equals(testId))
                .ToListAsync();

            foreach (var parameter in parameters)
            {
                // Parameters are selected without any delete filter and copied with their values,
                // so the copy is configured like the source.
                parameter.ParameterId = 0;
                parameter.TestId = test.TestId;
                domainContext.Parameters.Add(parameter);
            }

            await domainContext.SaveChangesAsync();
            // The copy is read back through GetTestByIdAsync, which throws NotExistsException if
            // it cannot be found.
            return await GetTestByIdAsync(test.TestId);
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test or suite exists with the given ID.</exception>
        /// <exception cref="AlreadyDoneException">Thrown when the test already belongs to the given suite.</exception>
        public async Task AddTestToSuiteAsync(int testId, int suiteId)
        {
            // Both lookups throw NotExistsException for a missing test or suite before the
            // duplicate check runs.
            Test test = await GetTestByIdAsync(testId);
            Suite suite = await suiteService.GetSuiteByIdAsync(suiteId, false, true);

            // Already added
            if (domainContext.SuiteTests.Count(st => st.TestId.Equals(test.TestId) && st.SuiteId.Equals(suite.SuiteId)) > 0)
            {
                // A second link between the same test and suite is refused with
                // AlreadyDoneException, so this method adds each pair at most once.
                throw new AlreadyDoneException($"The test {test.TestId} has already been added to the suite {suite.SuiteId}!");
            }

            SuiteTest entry = new SuiteTest() { SuiteId = suite.SuiteId, TestId = test.TestId };
            domainContext.SuiteTests.Add(entry);

            await domainContext.SaveChangesAsync();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test or suite exists with the given ID.</exception>
        public async Task RemoveTestFromSuiteAsync(int testId, int suiteId)
        {
            Test test = await GetTestByIdAsync(testId);
            Suite suite = await suiteService.GetSuiteByIdAsync(suiteId, false, true);
            // Only the link row is removed; the test and the suite themselves are unchanged.
            SuiteTest entry = domainContext.SuiteTests.FirstOrDefault(st => st.TestId.Equals(test.TestId) && st.SuiteId.Equals(suite.SuiteId));

            if (entry == null)
            {
                throw new NotExistsException($"The test {test.TestId} doesn't belong to the suite {suite.SuiteId}!");
            }

            domainContext.SuiteTests.Remove(entry);
            await domainContext.SaveChangesAsync();
        }

        /// <inheritdoc />
        public Task<List<Probe>> GetProbesByIdsAsync(params int[] probeIds)
        {
            // No IsDeleted filter is applied, so soft-deleted probes with matching IDs are
            // returned too. Unknown IDs are dropped.
            return Task.FromResult(domainContext.Probes
                                                .Where(p => probeIds.Contains(p.ProbeId))
                                                .ToList());
        }

        /// <inheritdoc />
        public Task<List<Probe>> GetProbesOfTestAsync(int testId)
        {
            // Returns only non-deleted probes, both active and inactive; callers count IsActive
            // themselves.
            return Task.FromResult(domainContext.Probes
                                                .Where(p => p.TestId.Equals(testId) && !p.IsDeleted)
                                                .ToList());
        }

        /// <inheritdoc />
        public Task<Probe> GetLastProbeOfTestAsync(int testId)
        {
            // Soft-deleted probes are included, so numbering continues past deleted ones. For
            // example, with probes numbered 1 to 3 and number 3 deleted, the next probe still gets
            // 4. This first query only tests whether any probe exists; null means the test has
            // none yet.
            Probe probe = domainContext.Probes.FirstOrDefault(ds => ds.TestId.Equals(testId));

            // Give highest ID in case more than one record found
            if (probe != null)
            {
                // Among the test's probes, the one with the highest Number is returned, not the
                // one with the highest ProbeId.
                probe = domainContext.Probes
                    .Where(p => p.TestId.Equals(testId))
                    .OrderByDescending(p => p.Number)
                    .First();
            }

            return Task.FromResult(probe);
        }

        /// <inheritdoc />
        public Task<Probe> GetProbeByIdAsync(int probeId)
        {
            // Unlike the test lookups there is no throwOnError option: a missing or deleted probe
            // throws NotExistsException.
            Probe probe = domainContext.Probes.FirstOrDefault(ds => ds.ProbeId.Equals(probeId) && !ds.IsDeleted);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(probe);
        }

        /// <inheritdoc />
        public Task<Probe> GetProbeByGlobalIdAsync(string globalId)
        {
            // Matches GlobalId exactly among non-deleted probes and throws NotExistsException when
            // none matches.
            Probe probe = domainContext.Probes.FirstOrDefault(ds => ds.GlobalId.Equals(globalId) && !ds.IsDeleted);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(probe);
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no dynamic probe exists with the given ID.</exception>
        public Task<Tuple<Probe, DynamicProbe>> GetDynamicProbeByIdAsync(int probeId, bool includeDeleted = false)
        {
            // With includeDeleted true, both the base probe and the dynamic detail row may be
            // soft-deleted. Otherwise either one being deleted throws NotExistsException.
            Probe probe = domainContext.Probes.FirstOrDefault(p => p.ProbeId.Equals(probeId) && (includeDeleted || !p.IsDeleted));

            if (probe == null)
            {
                throw new NotExistsException();
            }

            // A probe that exists but has no dynamic detail row, such as a static probe, also
            // throws NotExistsException.
            DynamicProbe dynamicProbe = domainContext.DynamicProbes.FirstOrDefault(ds => ds.ProbeId.Equals(probeId) && (includeDeleted || !ds.IsDeleted));

            if (dynamicProbe == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(new Tuple<Probe, DynamicProbe>(probe, dynamicProbe));
        }


        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no dynamic probe exists with the given ID.</exception>
        public Task<DynamicProbe> GetDynamicProbeOnlyByIdAsync(int probeId)
        {
            // Returns null for an unknown ID instead of throwing, and does not exclude
            // soft-deleted rows. The datasource is loaded along with the probe.
            return Task.FromResult(domainContext.DynamicProbes
                .Include(p => p.Datasource)
                .FirstOrDefault(p => p.ProbeId.Equals(probeId)));
        }

        /// <inheritdoc />
        /// <remarks>Performance-improved version of GetDynamicProbeByIdAsync, since it only returns dynamic probes, skipping the join.</remarks>
        public Task<List<DynamicProbe>> GetDynamicProbesOnlyByIdsAsync(params int[] probeIds)
        {
            // Unknown IDs are dropped and deleted rows are not filtered out. Each result carries
            // its datasource.
            return Task.FromResult(domainContext.DynamicProbes
                .Include(p => p.Datasource)
                .Where(p => probeIds.Contains(p.ProbeId))
                .ToList());
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no static probe exists with the given ID.</exception>
        public Task<Tuple<Probe, StaticProbe>> GetStaticProbeByIdAsync(int probeId)
        {
            // Mirrors the dynamic lookup without the includeDeleted option: the base probe and the
            // static detail must both be non-deleted.
            Probe probe = domainContext.Probes.FirstOrDefault(p => p.ProbeId.Equals(probeId) && !p.IsDeleted);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            StaticProbe staticProbe = domainContext.StaticProbes.FirstOrDefault(ds => ds.ProbeId.Equals(probeId) && !ds.IsDeleted);

            if (staticProbe == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(new Tuple<Probe, StaticProbe>(probe, staticProbe));
        }

        /// <summary>
        /// GetProbeByIdAsync throws for a missing or deleted probe. An already active probe is
        /// returned without saving, and activating a probe does not reactivate its test.
        /// </summary>
        public async Task<Probe> ActivateProbeAsync(int probeId)
        {
            Probe probe = await GetProbeByIdAsync(probeId);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            if (!probe.IsActive)
            {
                probe.IsActive = true;
                await domainContext.SaveChangesAsync();
            }

            return probe;
        }

        /// <summary>
        /// Deactivation can cascade to the test: after the probe flag is saved, the test's
        /// remaining active probes are counted.
        /// </summary>
        public async Task<Probe> DeactivateProbeAsync(int probeId)
        {
            Probe probe = await GetProbeByIdAsync(probeId);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            if (probe.IsActive)
            {
                probe.IsActive = false;

                // Save changes
                await domainContext.SaveChangesAsync();

                // Check if there are at least 2 probes active otherwise deactivate test!
                var probes = await GetProbesOfTestAsync(probe.TestId);

                // The threshold is fixed at two, whatever the method's probe limits. For example,
                // with three active probes, deactivating one leaves two and the test stays active;
                // deactivating another leaves one, and DeactivateTestAsync runs.
                if (probes.Count(p => p.IsActive) < 2)
                {
                    // Deactivate test also
                    await DeactivateTestAsync(probe.TestId);
                }
            }

            return probe;
        }

        public Task<Tuple<Probe, DynamicProbe>> CreateDynamicProbeAsync(int testId, string name, string description,
            int datasourceId, string query, ProbeExtraction extraction, string function, string column, string identityColumn, string filter)
        {
            // Delegates with a null global ID, so the probe global-ID check is skipped.
            return CreateDynamicProbeAsync(testId, null, name, description, datasourceId, query, extraction, function, column, identityColumn, filter);
        }

        /// <summary>
        /// Creates the base probe row and its dynamic detail row in two saves. A failure in either
        /// save rolls back when a transaction is open and is rethrown wrapped in a plain Exception.
        /// </summary>
        public async Task<Tuple<Probe, DynamicProbe>> CreateDynamicProbeAsync(int testId, string globalId, string name, string description,
            int datasourceId, string query, ProbeExtraction extraction, string function, string column, string identityColumn, string filter)
        {
            // Throws NotExistsException for a missing or deleted test before anything is written.
            var test = await GetTestByIdAsync(testId);

            // Validate datasource
            Datasource datasource = domainContext.Datasources
                                                .FirstOrDefault(ds => ds.DatasourceId.Equals(datasourceId));
            
            // isTransactional indicates if a Dependency Injection Container exists and the transaction can be handled by BrameLia instead by the DB
            bool isTransactional = (componentContext != null);

            // Without a container no transaction is opened and transaction stays null, so the ?.
            // calls below do nothing and each save stands on its own. With a transaction, a
            // validation exception below also leaves through the using block, which disposes the
            // uncommitted transaction.
            using (IDbContextTransaction transaction = isTransactional ? domainContext.Database.BeginTransaction() : null)
            {
                // Determine the ProbeNumber
                int probeNumber = 1;
                Probe lastProbe = await GetLastProbeOfTestAsync(testId);

                if (lastProbe != null)
                {
                    // The next number is one above the last one. For example, a last probe
                    // numbered 3 gives 4, and a test with no probes starts at 1.
                    probeNumber = Convert.ToInt32(lastProbe.Number) + 1;
                }

                // A blank name becomes TestId and number joined by a dot; for example, test 42
                // with next number 4 gets '42.4'.
                if (string.IsNullOrEmpty(name))
                {
                    // Set a default name if none is provided
                    name = $"{test.TestId}.{probeNumber}";
                }

                // Determine probes that are attached to this test
                var probes = await GetProbesOfTestAsync(test.TestId);

                // Validate uniqueness of probe name on the same test.
                if (probes.Any(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Names are compared ignoring case among the test's non-deleted probes, so
                    // 'Sales' and 'SALES' clash. The comparison runs in memory on the loaded list.
                    throw new AlreadyExistsException("There's another probe with the same name within this test!");
                }

                // Validate uniqness of global id, if not null
                if (!string.IsNullOrWhiteSpace(globalId))
                {
                    // Probe global IDs are checked only against probes of the same test, ignoring
                    // case. Test global IDs, by contrast, are checked across all tests.
                    if (probes.Where(sn => !string.IsNullOrWhiteSpace(sn.GlobalId)).Any(sn => sn.GlobalId.Equals(globalId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        throw new AlreadyExistsException("Another probe with the globalId '" + globalId + "' already exists!");
                    }
                }

                // Save the dynamic probe
                Probe probe;
                // New probes are created active with the computed number. This save must succeed
                // before the detail row is built, because the detail row needs the generated
                // ProbeId.
                try
                {
                    probe = new Probe
                    {
                        TestId = test.TestId,
                        GlobalId = globalId,
                        Type = "DYNAMIC",
                        Name = (name ?? "").Trim(),
                        Description = (description ?? "").Trim(),
                        IsActive = true,
                        IsDeleted = false,
                        CreatedAt = DateTime.UtcNow,
                        Number = probeNumber
                    };

                    domainContext.Probes.Add(probe);

                    // Persist in database
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    transaction?.Rollback();
                    // Rollback happens only when a transaction exists. The original error is kept
                    // as the inner exception.
                    throw new Exception($"An exception occured while creating the probe.", ex);
                }

                DynamicProbe dynamicProbe;
                try
                {
                    // The query timeout starts at 3600 and can be changed later through
                    // UpdateDynamicProbeAsync.
                    dynamicProbe = new DynamicProbe
                    {
                        ProbeId = probe.ProbeId,
                        DatasourceId = datasource.DatasourceId,
                        Query = query,
                        QueryTimeout = 3600,
                        Extraction = extraction,
                        Function = function,
                        Column = column,
                        IdentityColumn = identityColumn,
                        Filter = filter,
                        IsDeleted = false
                    };

                    domainContext.DynamicProbes.Add(dynamicProbe);

                    // Persist in database
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    transaction?.Rollback();
                    throw new Exception($"An exception occured while creating the dynamic probe.", ex);
                }

                // Commit transaction
                transaction?.Commit();

                // Return entity
                return new Tuple<Probe, DynamicProbe>(probe, dynamicProbe);
            }
        }

        public Task<Tuple<Probe, StaticProbe>> CreateStaticProbeAsync(int testId, string name, string description,
            bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString)
        {
            // Delegates with a null global ID, so the probe global-ID check is skipped.
            return CreateStaticProbeAsync(testId, null, name, description, valueBoolean, valueDateTime, valueNumeric, valueString);
        }

        /// <summary>
        /// Follows the same steps as CreateDynamicProbeAsync: transaction handling, numbering,
        /// default naming and both uniqueness checks. It writes a StaticProbe with four optional
        /// typed values instead of query settings.
        /// </summary>
        public async Task<Tuple<Probe, StaticProbe>> CreateStaticProbeAsync(int testId, string globalId, string name, string description,
            bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString)
        {
            var test = await GetTestByIdAsync(testId);

            // isTransactional indicates if a Dependency Injection Container exists and the transaction can be handled by BrameLia instead by the DB
            bool isTransactional = (componentContext != null);

            using (IDbContextTransaction transaction = isTransactional ? domainContext.Database.BeginTransaction() : null)
            {
                // Determine the ProbeNumber
                int probeNumber = 1;
                Probe lastProbe = await GetLastProbeOfTestAsync(testId);

                if (lastProbe != null)
                {
                    probeNumber = Convert.ToInt32(lastProbe.Number) + 1;
                }

                if (string.IsNullOrEmpty(name))
                {
                    // Set a default name if none is provided
                    name = $"{test.TestId}.{probeNumber}";
                }

                // Determine probes that are attached to this test
                var probes = await GetProbesOfTestAsync(test.TestId);

                // Validate uniqueness of probe name on the same test.
                if (probes.Any(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new AlreadyExistsException("There's another probe with the same name within this test!");
                }

                // Validate uniqness of global id, if not null
                if (!string.IsNullOrWhiteSpace(globalId))
                {
                    if (probes.Where(sn => !string.IsNullOrWhiteSpace(sn.GlobalId)).Any(sn => sn.GlobalId.Equals(globalId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        throw new AlreadyExistsException("Another probe with the globalId '" + globalId + "' already exists!");
                    }
                }

                // Save the static probe
                Probe probe;
                try
                {
                    probe = new Probe
                    {
                        TestId = test.TestId,
                        GlobalId = globalId,
                        Type = "STATIC",
                        Name = (name ?? "").Trim(),
                        Description = (description ?? "").Trim(),
                        IsActive = true,
                        IsDeleted = false,
                        CreatedAt = DateTime.UtcNow,
                        Number = probeNumber
                    };

                    domainContext.Probes.Add(probe);

                    // Persist in database
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    transaction?.Rollback();
                    throw new Exception($"An exception occured while creating the probe.", ex);
                }

                StaticProbe staticProbe;
                try
                {
                    // Any combination of the four values, including all null, is stored as given.
                    staticProbe = new StaticProbe
                    {
                        ProbeId = probe.ProbeId,
                        ValueBoolean = valueBoolean,
                        ValueDateTime = valueDateTime,
                        ValueNumeric = valueNumeric,
                        ValueString = valueString,
                        IsDeleted = false
                    };

                    domainContext.StaticProbes.Add(staticProbe);

                    // Persist in database
                    await domainContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    transaction?.Rollback();
                    throw new Exception($"An exception occured while creating the static probe.", ex);
                }

                // Commit transaction
                transaction?.Commit();

                // Return entity
                return new Tuple<Probe, StaticProbe>(probe, staticProbe);
            }
        }

        /// <summary>
        /// Changes only the base probe's name, description and, optionally, its global ID.
        /// Type-specific fields are changed through UpdateDynamicProbeAsync or
        /// UpdateStaticProbeAsync.
        /// </summary>
        public async Task<Probe> UpdateProbeAsync(int probeId, string name, string description, string globalId = null)
        {
            Probe probe = await GetProbeByIdAsync(probeId);

            if (probe == null)
                throw new NotExistsException();

            // GetTestByIdAsync throws if the probe's test has been soft-deleted, so probes of a
            // deleted test cannot be renamed here.
            Test test = await GetTestByIdAsync(probe.TestId);

            // A blank name falls back to the same TestId-dot-Number pattern used at creation,
            // using the probe's existing number.
            if (string.IsNullOrEmpty(name))
            {
                // Set a default name if none is provided
                name = $"{test.TestId}.{probe.Number}";
            }

            // Determine probes that are attached to this test
            var probes = await GetProbesOfTestAsync(test.TestId);

            // Validate uniqueness of probe name on the same test.
            if (probes.Any(p => p.ProbeId != probeId && p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
            {
                // The probe's own row is excluded, so renaming it to its current name, or only
                // changing the case, passes.
                throw new AlreadyExistsException("There's another probe with the same name within this test!");
            }

            // Update probe
            probe.Name = (name ?? "").Trim();
            probe.Description = (description ?? "").Trim();

            // Set global id only if not null and empty!
            if (!string.IsNullOrWhiteSpace(globalId))
            {
                // A blank global ID keeps the stored one, so an existing global ID cannot be
                // cleared here.
                probe.GlobalId = globalId;
            }

            // Persist changes
            await domainContext.SaveChangesAsync();

            return probe;
        }

        public async Task<DynamicProbe> UpdateDynamicProbeAsync(int probeId, int datasourceId, string query,
            int queryTimeout, ProbeExtraction extraction, string function, string column, string identityColumn, string filter)
        {
            // GetDynamicProbeByIdAsync throws for a missing, deleted or non-dynamic probe, so only
            // live dynamic probes reach the assignments below.
            Tuple<Probe, DynamicProbe> existing = await GetDynamicProbeByIdAsync(probeId);

            if (existing == null)
            {
                throw new NotExistsException();
            }

            // The datasource is looked up by ID, and its own key is written back to the probe.
            Datasource datasource = domainContext.Datasources.FirstOrDefault(ds => ds.DatasourceId.Equals(datasourceId));
            DynamicProbe dynamicProbe = existing.Item2;
            dynamicProbe.DatasourceId = datasource.DatasourceId;
            dynamicProbe.Query = query;
            // Every query setting is overwritten, including the timeout that creation sets to
            // 3600.
            dynamicProbe.QueryTimeout = queryTimeout;
            dynamicProbe.Extraction = extraction;
            dynamicProbe.Function = function;
            dynamicProbe.Column = column;
            dynamicProbe.IdentityColumn = identityColumn;
            dynamicProbe.Filter = filter;

            // Persist in database
            await domainContext.SaveChangesAsync();

            return dynamicProbe;
        }

        public async Task<StaticProbe> UpdateStaticProbeAsync(int probeId, bool? valueBoolean, DateTime? valueDateTime, decimal? valueNumeric, string valueString)
        {
            // All four values are replaced, so passing null clears a value. A missing, deleted or
            // non-static probe throws from the lookup.
            Tuple<Probe, StaticProbe> existing = await GetStaticProbeByIdAsync(probeId);

            if (existing == null)
            {
                throw new NotExistsException();
            }

            StaticProbe staticProbe = existing.Item2;
            staticProbe.ValueBoolean = valueBoolean;
            staticProbe.ValueDateTime = valueDateTime;
            staticProbe.ValueNumeric = valueNumeric;
            staticProbe.ValueString = valueString;

            // Persist in database
            await domainContext.SaveChangesAsync();

            return staticProbe;
        }

        /// <summary>
        /// Soft-deletes the probe and its detail row in one save. It then applies the same
        /// two-active-probes rule as DeactivateProbeAsync and may deactivate the test.
        /// </summary>
        public async Task DeleteProbeAsync(int probeId)
        {
            Probe probe = await GetProbeByIdAsync(probeId);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            // The detail lookups throw NotExistsException if the matching detail row is missing or
            // already deleted; in that case nothing is saved.
            switch (probe.Type.ToUpper())
            {
                case "DYNAMIC":
                    Tuple<Probe, DynamicProbe> dynamicProbe = await GetDynamicProbeByIdAsync(probeId);
                    dynamicProbe.Item2.DeletedAt = DateTime.UtcNow;
                    dynamicProbe.Item2.IsDeleted = true;
                    break;

                case "STATIC":
                    Tuple<Probe, StaticProbe> staticProbe = await GetStaticProbeByIdAsync(probeId);
                    staticProbe.Item2.DeletedAt = DateTime.UtcNow;
                    staticProbe.Item2.IsDeleted = true;
                    break;
            }

            probe.DeletedAt = DateTime.UtcNow;
            probe.IsDeleted = true;

            // Persist in database
            await domainContext.SaveChangesAsync();

            // Check if there are at least 2 probes active otherwise deactivate test!
            var probes = await GetProbesOfTestAsync(probe.TestId);

            // The count runs after the save, so the deleted probe no longer appears. For example,
            // deleting one of two active probes leaves one and deactivates the test.
            if (probes.Count(p => p.IsActive) < 2)
            {
                // Deactivate test also
                await DeactivateTestAsync(probe.TestId);
            }
        }

        /// <inheritdoc />
        public Task<List<DynamicProbe>> GetDynamicProbesByDataSourceIdAsync(int datasourceId)
        {
            // Lists the non-deleted dynamic probes that reference the given datasource.
            return Task.FromResult(domainContext.DynamicProbes
                .Where(dynProb => dynProb.DatasourceId == datasourceId && !dynProb.IsDeleted)
                .ToList());
        }

        /// <summary>
        /// Same soft delete as DeleteProbeAsync, but without the active-probe check afterwards, so
        /// the test's active state is left as it is.
        /// </summary>
        public async Task DeleteTestProbeAsync(int probeId)
        {
            Probe probe = await GetProbeByIdAsync(probeId);

            if (probe == null)
            {
                throw new NotExistsException();
            }

            switch (probe.Type.ToUpper())
            {
                case "DYNAMIC":
                    Tuple<Probe, DynamicProbe> dynamicProbe = await GetDynamicProbeByIdAsync(probeId);
                    dynamicProbe.Item2.DeletedAt = DateTime.UtcNow;
                    dynamicProbe.Item2.IsDeleted = true;
                    break;

                case "STATIC":
                    Tuple<Probe, StaticProbe> staticProbe = await GetStaticProbeByIdAsync(probeId);
                    staticProbe.Item2.DeletedAt = DateTime.UtcNow;
                    staticProbe.Item2.IsDeleted = true;
                    break;
            }

            probe.DeletedAt = DateTime.UtcNow;
            probe.IsDeleted = true;

            // Persist in database
            await domainContext.SaveChangesAsync();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        public async Task<List<TestParameter>> GetParametersOfTestAsync(int testId)
        {
            // Throws NotExistsException for a missing or deleted test. The parameters themselves
            // are returned without any delete filter.
            Test test = await GetTestByIdAsync(testId);

            if (test == null)
            {
                throw new NotExistsException();
            }

            return await domainContext.Parameters.Where(p => p.TestId.Equals(test.TestId)).ToListAsync();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test exists with the given ID.</exception>
        public async Task SetParametersOfTestAsync(int testId, List<TestParameter> parameters)
        {
            // Synchronizes stored parameters with both the method's current definitions and the
            // given list: stale rows are removed, matching rows are updated and new ones are
            // inserted, all in one save. The catch rethrows the original exception unchanged.
            try
            {
                Test test = await GetTestByIdAsync(testId);

                if (test == null)
                {
                    throw new NotExistsException();
                }

                // Get ALL existing parameters for the given test
                List<TestParameter> existingParameters = domainContext.Parameters
                    .Where(p => p.TestId.Equals(test.TestId))
                    .ToList();

                // Get ALL parameters for the methods associated with this test
                Method method = await methodService.GetMethodByIdAsync(test.MethodId);
                // The method implementation supplies ParameterDefinitions, whose Id values are
                // matched against each row's MethodParameterId.
                IMethodImplementation methodImplementation = componentContext.ResolveKeyed<IMethodImplementation>(method.UniqueName);

                // Get existing parameters NOT contained in the method any longer
                List<TestParameter> orphaned = existingParameters
                    .Where(ep => !methodImplementation.ParameterDefinitions.Select(pd => pd.Id).Contains(ep.MethodParameterId))
                    .ToList();

                // Remove orphaned parameters!
                if (orphaned.Count > 0)
                {
                    // Orphans are rows whose MethodParameterId no longer appears among the
                    // definitions, for example after the test's method was changed. They are
                    // deleted from the table.
                    foreach (var orphan in orphaned)
                    {
                        domainContext.Remove(orphan);
                    }
                }

                // Iterate given parameters, for each parameter
                // Search for existing parameter, if existing replace value, otherwise add!
                foreach (var parameter in parameters)
                {
                    // Matching is by MethodParameterId against the rows loaded before orphan
                    // removal. Stored parameters absent from the given list keep their values.
                    var existingParameter = existingParameters.FirstOrDefault(ep => ep.MethodParameterId.Equals(parameter.MethodParameterId));

                    // No existing parameter valid for this method, just insert
                    if (existingParameter == null)
                    {
                        // New rows take only the ID and the two values from the given parameter.
                        // Both Test and TestId are set, so the row is attached to the loaded test.
                        domainContext.Parameters.Add(new TestParameter
                        {
                            Test = test,
                            TestId = test.TestId,
                            MethodParameterId = parameter.MethodParameterId,
                            ValueNumeric = parameter.ValueNumeric,
                            ValueString = parameter.ValueString
                        });
                    }
                    else
                    {
                        // Given parameter has the same name in the method-definition, update value!
                        existingParameter.ValueNumeric = parameter.ValueNumeric;
                        existingParameter.ValueString = parameter.ValueString;
                    }
                }

                // One synchronous save writes the removals, inserts and updates together.
                domainContext.SaveChanges();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <inheritdoc />
        public Task<TestRule> GetTestRuleByIdAsync(int testRuleId)
        {
            // Returns null for a missing or deleted rule instead of throwing. The bound probe is
            // loaded with it.
            return Task.FromResult(domainContext.TestRules.Include(tr => tr.BoundToProbe)
                .FirstOrDefault(r => r.TestRuleId.Equals(testRuleId) && !r.IsDeleted));
        }

        public Task<List<TestRule>> GetRulesOfTestAsync(int testId)
        {
            // Lists the non-deleted rules of a test, active or not, each with its bound probe.
            return Task.FromResult(domainContext.TestRules.Include(tr => tr.BoundToProbe)
                .Where(r => r.TestId.Equals(testId) && !r.IsDeleted)
                .ToList());
        }

        /// <inheritdoc />
        public Task<TestRule> CreateTestRuleAsync(int testId, string name, string description,
            bool isActive, decimal faultTolerance, FaultToleranceType faultToleranceType,
            string imports, string preExecuteScript, string script, string postExecuteScript, int? boundToProbeId)
        {
            // Delegates with a null global ID, so the rule global-ID check is skipped.
            return CreateTestRuleAsync(testId, null, name, description, isActive, faultTolerance, faultToleranceType, imports, preExecuteScript, script, postExecuteScript, boundToProbeId);
        }

        /// <inheritdoc />
        public async Task<TestRule> CreateTestRuleAsync(int testId, string globalId, string name, string description,
            bool isActive, decimal faultTolerance, FaultToleranceType faultToleranceType,
            string imports, string preExecuteScript, string script, string postExecuteScript, int? boundToProbeId)
        {
            // The test is queried directly rather than through GetTestByIdAsync, so the not-found
            // message can name the ID.
            var test = await domainContext.Tests.FirstOrDefaultAsync(t => t.TestId.Equals(testId) && !t.IsDeleted);

            if (test == null)
            {
                throw new NotExistsException($"The test with the ID {testId} either doesn't exists or was deleted!");
            }

            Probe boundToProbe = null;

            if (boundToProbeId.HasValue)
            {
                // GetProbeByIdAsync throws NotExistsException for a missing or deleted probe. A
                // probe belonging to another test is rejected with a plain Exception.
                boundToProbe = await GetProbeByIdAsync(boundToProbeId.Value);

                // Validate assignment to test...
                if (boundToProbe.TestId != test.TestId)
                {
                    throw new Exception($"The probe {boundToProbeId} doesn't belong to the test {testId}! You can only bind to probes that are part of the the test you create the rule on.");
                }
            }

            // Validate uniqness of global id, if not null
            if (!string.IsNullOrWhiteSpace(globalId))
            {
                // Rule global IDs must be unique across all rules, compared in lower case.
                // Soft-deleted rules count too, because no IsDeleted filter is applied.
                var globalIdExists = await domainContext.TestRules.Where(sn => !string.IsNullOrWhiteSpace(sn.GlobalId)).AnyAsync(sn => sn.GlobalId.ToLower() == globalId.ToLower());

                if (globalIdExists == true)
                {
                    throw new AlreadyExistsException("Another rule with the globalId '" + globalId + "' already exists!");
                }
            }

            // Name and description are stored untrimmed, and the optional scripts are trimmed when
            // present. Script is trimmed directly, so callers must pass a non-null script.
            TestRule testRule = new TestRule
            {
                TestId = testId,
                Test = test,
                GlobalId = globalId,
                Name = name,
                Description = description,
                IsActive = isActive,
                FaultTolerance = faultTolerance,
                FaultToleranceType = faultToleranceType,
                Imports = imports?.Trim(),
                PreExecuteScript = preExecuteScript?.Trim(),
                Script = script.Trim(),
                PostExecuteScript = postExecuteScript?.Trim(),
                BoundToProbe = boundToProbe,
                CreatedAt = DateTime.UtcNow,
                IsDeleted = false
            };

            domainContext.TestRules.Add(testRule);

            try
            {
                // A save failure is wrapped in a plain Exception, with the original as
                // InnerException.
                await domainContext.SaveChangesAsync();
                return testRule;
            }
            catch (Exception ex)
            {
                throw new Exception($"An exception occured while creating the testrule!", ex);
            }
        }

        /// <inheritdoc />
        public async Task<TestRule> UpdateTestRuleAsync(int testRuleId, string name, string description,
            bool isActive, decimal faultTolerance, FaultToleranceType faultToleranceType,
            string imports, string preExecuteScript, string script, string postExecuteScript, int? boundToProbeId, string globalId = null)
        {
            // GetTestRuleByIdAsync yields null for a missing or deleted rule rather than throwing.
            TestRule rule = await GetTestRuleByIdAsync(testRuleId);

            Probe boundToProbe = null;

            // The probe must belong to the rule's test. Passing no probe ID unbinds the rule,
            // because BoundToProbe is then set to null below.
            if (boundToProbeId.HasValue)
            {
                boundToProbe = await GetProbeByIdAsync(boundToProbeId.Value);

                // Validate assignment to test...
                if (boundToProbe.TestId != rule.TestId)
                {
                    throw new Exception($"The probe {boundToProbeId} doesn't belong to the test {rule.TestId}! You can only bind to probes that are part of the the test you create the rule on.");
                }
            }

            // Name and Script are trimmed directly and must not be null; the other text fields may
            // be null.
            rule.Name = name.Trim();
            rule.Description = description?.Trim();
            rule.Imports = imports?.Trim();
            rule.PreExecuteScript = preExecuteScript?.Trim();
            rule.Script = script.Trim();
            rule.PostExecuteScript = postExecuteScript?.Trim();
            rule.IsActive = isActive;
            rule.FaultTolerance = faultTolerance;
            rule.FaultToleranceType = faultToleranceType;
            rule.BoundToProbe = boundToProbe;

            if (!string.IsNullOrWhiteSpace(globalId))
            {
                // The global ID is replaced only when a non-blank value is given; otherwise the
                // stored one is kept.
                rule.GlobalId = globalId;
            }

            try
            {
                // Save changes
                await domainContext.SaveChangesAsync();

                return rule;
            }
            catch (Exception ex)
            {
                throw new Exception($"An exception occured while updating the testrule {testRuleId}!", ex);
            }
        }

        /// <inheritdoc />
        public async Task DeleteTestRuleAsync(int testRuleId)
        {
            try
            {
                // Only non-deleted rules can be deleted, and the rule is flagged rather than
                // removed.
                var rule = await domainContext.TestRules.FirstOrDefaultAsync(sn => sn.TestRuleId.Equals(testRuleId) && !sn.IsDeleted);

                if (rule == null)
                {
                    throw new NotExistsException($"The testrule with the ID {testRuleId} either doesn't exists or was deleted!");
                }

                rule.IsDeleted = true;
                rule.DeletedAt = DateTime.UtcNow;

                await domainContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Every failure, including the NotExistsException above, reaches the caller as a
                // plain Exception with the original as InnerException.
                throw new Exception($"An exception occured while deleting the testrule '{testRuleId}'!", ex);
            }
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no test result exists with the given ID.</exception>
        public Task<TestResult> GetTestResultByIdAsync(long testResultId, bool includeDetails = false)
        {
            TestResult testResult = null;

            // With details, the result comes with its test and method, status, probe values with
            // their probes and statuses, parameter values, defects, defect statistics and rule
            // results. ProbeValues is included twice so that both of its ThenInclude branches
            // load.
            if (includeDetails)
            {
                testResult = domainContext.TestResults
                    .Include(tr => tr.Test)
                    .ThenInclude(t => t.Method)
                    .Include(tr => tr.Status)
                    .Include(tr => tr.ProbeValues)
                    .ThenInclude(pv => pv.Probe)
                    .Include(tr => tr.ProbeValues)
                    .ThenInclude(pv => pv.Status)
                    .Include(tr => tr.ParameterValues)
                    .Include(tr => tr.Defects)
                    .Include(tr => tr.DefectStats)
                    .Include(tr => tr.RuleResults)
                    .FirstOrDefault(ds => ds.TestResultId.Equals(testResultId));
            }
            else
            {
                // Without details, only the result row itself is loaded.
                testResult = domainContext.TestResults.FirstOrDefault(ds => ds.TestResultId.Equals(testResultId));
            }

            // A missing result throws NotExistsException in either mode.
            if (testResult == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(testResult);
        }

        /// <inheritdoc />
        public Task<List<TestResult>> GetTestResultsOfRunAsync(long runId)
        {
            // Unpaged list of a run's results with their test and status; an unknown run gives an
            // empty list.
            return Task.FromResult(domainContext.TestResults
                .Include(tr => tr.Test)
                .Include(tr => tr.Status)
                .Where(ds => ds.RunId.Equals(runId))
                .ToList());
        }

        /// <inheritdoc />
        public async Task<PagedItemsResult<TestResult>> GetTestResultsOfRunAsync(long runId, string search, List<TestResultStatusEnum> status, string sortBy, long skip = 0, long take = 10)
        {
            // Produces one page plus two counts: total covers every result of the run,
            // filteredTotal only those passing the status and search filters.
            long total = 0, filteredTotal = 0;

            // The query is built up step by step and runs only when it is counted or listed.
            var query = domainContext.TestResults
                .Include(tr => tr.Test)
                .Include(tr => tr.Status)
                .Where(ds => ds.RunId.Equals(runId));

            // Determine total
            total = await domainContext.TestResults.LongCountAsync(ds => ds.RunId.Equals(runId));

            // Filter by status
            if (status != null && status.Count > 0)
            {
                // Important information: The value NEW isn't stored upon run-execution, but dynamically loaded in the user interface
                // NEW relates to any test-result that belongs to a version of a test that isn't yet run against a chosen reference

                // Get the ids of the selected statuses...
                var statusIds = status.Select(s => (int)s).ToList();

                // Statuses are matched by their integer enum values against StatusId.
                query = query.Where(tr => statusIds.Contains(tr.StatusId));
            }
            else
            {
                // An empty list means that no testresults should be returned (e.g. when user unchecked all checkboxes)
                query = query.Where(tr => false);
            }

            // Filter by search term
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Sort of a special case... 
                if (search.StartsWith("#"))
                {
                    // A leading # is dropped, so '#123' searches for '123'.
                    search = search.Substring(1);
                }

                // The term is wrapped for a contains-style LIKE. For example, '123' becomes
                // '%123%', which matches result ID 41230 or any test name containing 123.
                string searchPattern = "%" + search + "%";

                // A result matches when any one field matches: the string form of its own ID or
                // its test's ID, its test's name, its comment, or the string value of any of its
                // parameter values.
                query = query.Where(tr =>
                    // by testresult-id
                    EF.Functions.Like(tr.TestResultId.ToString(), searchPattern) ||
                    // by test-id
                    EF.Functions.Like(tr.TestId.ToString(), searchPattern) ||
                    // by test-name
                    EF.Functions.Like(tr.Test.Name, searchPattern) ||
                    // by comment
                    EF.Functions.Like(tr.Comment, searchPattern) ||
                    // by parameter value
                    tr.ParameterValues.Any(pv => EF.Functions.Like(pv.ValueString, searchPattern))
                );
            }

            // Determine the total count for the search params
            filteredTotal = await query.LongCountAsync(ds => ds.RunId.Equals(runId));

            // Sort the results
            IOrderedQueryable<TestResult> orderedQuery = null;

            if (string.IsNullOrWhiteSpace(sortBy))
            {
                // Without sortBy, results are ordered by status name.
                orderedQuery = query.OrderBy(tr => tr.Status.Name);
            }
            else
            {
                // Results in a list of distinct, sorted fields
                var sortFields = sortBy.Split(',').Select(str => str.Trim()).Where(str => !string.IsNullOrWhiteSpace(str)).ToList();

                int i = 0;
                // Each comma-separated entry adds one sort key: the first starts the ordering and
                // later ones refine it through ThenBy. For example, 'desc(StatusId), TestId' sorts
                // by StatusId descending, then by TestId ascending.
                foreach (var sortFieldOriginal in sortFields)
                {
                    var sortField = sortFieldOriginal;

                    // If a complex statement is given extract the inner-property-name
                    // e.g. asc(TestResultId) => ASC + TestResultId
                    // e.g. desc(tr.TestResultId) => DESC + TestResultId

                    if (sortFieldOriginal.Contains("("))
                    {
                        // The text between the first '(' and the last ')' is taken as the property
                        // name.
                        sortField = sortField.Substring(sortField.IndexOf('(') + 1);
                        sortField = sortField.Substring(0, sortField.LastIndexOf(')'));
                    }

                    // Entries without a desc( prefix sort ascending, including plain names and
                    // asc(...).
                    string sortOrder = "ASC";

                    // Check sorting order
                    if (sortFieldOriginal.StartsWith("desc(", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sortOrder = "DESC";
                    }

                    // https://stackoverflow.com/questions/41244/dynamic-linq-orderby-on-ienumerablet
                    PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(TestResult));
                    // The property is found on TestResult ignoring case, and its declared name is
                    // what EF.Property receives. An unknown name ends the request with an
                    // Exception.
                    PropertyDescriptor prop = properties.Find(sortField, true);

                    if (prop == null)
                    {
                        throw new Exception($"The property '{sortField}' isn't known for sorting testresults.");
                    }

                    if (sortOrder == "ASC")
                    {
                        if (i == 0)
                        {
                            // EF.Property reads the column by name inside the query, so the
                            // sorting is translated to the database.
                            orderedQuery = query.OrderBy(tr => EF.Property<object>(tr, prop.Name));
                        }
                        else
                        {
                            orderedQuery = orderedQuery.ThenBy(tr => EF.Property<object>(tr, prop.Name));
                        }
                    }
                    else if (sortOrder == "DESC")
                    {
                        if (i == 0)
                        {
                            orderedQuery = query.OrderByDescending(tr => EF.Property<object>(tr, prop.Name));
                        }
                        else
                        {
                            orderedQuery = orderedQuery.ThenByDescending(tr => EF.Property<object>(tr, prop.Name));
                        }
                    }

                    i++;
                }
            }

            // skip and take are cast to int for Skip and Take. The page is fetched after both
            // counts, and the result carries the requested skip and take along with both totals.
            return new PagedItemsResult<TestResult>(await orderedQuery.Skip((int)skip).Take((int)take).ToListAsync(), skip, take, total, filteredTotal);
        }

        /// <inheritdoc />
        public async Task<PagedItemsResult<TestResultDefect>> GetDefectsByProbeValueIdAsync(long probeValueId, List<int> includeCodes, List<int> excludeCodes, long skip = 0, long take = 10)
        {
            // Pages the defects of one probe value, ordered by Key. total counts all of its
            // defects, and filteredTotal counts those left after the code filter.
            long total = 0, filteredTotal = 0;

            var query = domainContext.TestResultDefects
                .Where(d => d.ProbeValueId.Equals(probeValueId));

            // Determine total
            total = await domainContext.TestResultDefects.LongCountAsync(d => d.ProbeValueId.Equals(probeValueId));

            // Filter by code
            if (includeCodes != null && includeCodes.Count > 0)
            {
                // A non-empty include list takes precedence, and the exclude list is then ignored.
                query = query.Where(tr => includeCodes.Contains(tr.Code.Value));
            }
            else if (excludeCodes != null && excludeCodes.Count > 0)
            {
                // The exclude filter applies only when no include codes are given.
                query = query.Where(tr => !excludeCodes.Contains(tr.Code.Value));
            }
            else
            {
                // An empty lists means that no defects should be returned (e.g. cause of rule execution without defects)
                query = query.Where(tr => false);
            }

            // Determine the total count for the search params
            filteredTotal = await query.LongCountAsync();

            // Pages are cut from the Key-ordered list; for example, skip 10 and take 10 return the
            // 11th to 20th defects by Key.
            return new PagedItemsResult<TestResultDefect>(
                await query
                .OrderBy(d => d.Key)
                .Skip((int)skip)
                .Take((int)take)
                .ToListAsync(), skip, take, total, filteredTotal);
        }

        public async Task<PagedItemsResult<TestResultDefect>> GetDefectsByTestRuleResultIdAsync(long testRuleResultId, long skip = 0, long take = 10)
        {
            // Same paging as the probe-value variant but without code filters, so both counts
            // cover the same set of the rule result's defects.
            long total = 0, filteredTotal = 0;

            var query = domainContext.TestResultDefects
                .Where(d => d.TestRuleResultId.Equals(testRuleResultId));

            // Determine total
            total = await domainContext.TestResultDefects.LongCountAsync(d => d.TestRuleResultId.Equals(testRuleResultId));

            // Determine the total count for the search params
            filteredTotal = await query.LongCountAsync();

            return new PagedItemsResult<TestResultDefect>(
                await query
                .OrderBy(d => d.Key)
                .Skip((int)skip)
                .Take((int)take)
                .ToListAsync(), skip, take, total, filteredTotal);
        }

        /// <inheritdoc />
        public async Task<TestResult> GetPreviousTestResultAsync(long testResultId, int lag = 1)
        {
            // lag 1 means the closest earlier result; values below 1 are rejected.
            if (lag < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(lag), "The lag-parameter must be 1 or greater!");
            }

            // The reference result is loaded first to get its test and its ID.
            TestResult testResult = await domainContext.TestResults.FirstOrDefaultAsync(tr => tr.TestResultId.Equals(testResultId));

            // Earlier means a smaller TestResultId for the same test, ordered newest first, and
            // Skip(lag - 1) picks the lag-th one. For example, with earlier comparable results 80,
            // 95 and 101 and lag 2, the order 101, 95, 80 skips one and returns 95. Null is
            // returned when fewer than lag such results exist.
            return await domainContext.TestResults.Where(tr => tr.TestId.Equals(testResult.TestId) &&
                tr.TestResultId < testResult.TestResultId &&
                // Consider exactly those with status Passed (2), Failed (3), Errornous (4), because only after finished run testing, results are at most comparable.
                // A warning or error isn't comparable
                (tr.StatusId == (int)TestResultStatusEnum.Success || tr.StatusId == (int)TestResultStatusEnum.Failed || tr.StatusId == (int)TestResultStatusEnum.Error))
                .OrderByDescending(tr => tr.TestResultId)
                .Skip(lag - 1)
                .Take(1)
                .FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no probe value exists with the given ID.</exception>
        public Task<ProbeValue> GetProbeValueByIdAsync(long probeValueId)
        {
            // A missing probe value throws NotExistsException; no related data is loaded.
            ProbeValue probeValue = domainContext.ProbeValues.FirstOrDefault(ds => ds.ProbeValueId.Equals(probeValueId));

            if (probeValue == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(probeValue);
        }

        /// <inheritdoc />
        /// <exception cref="NotExistsException">Thrown when no run exists with the given ID.</exception>
        public Task<Run> GetRunByIdAsync(long runId, bool includeTestResults = false)
        {
            Run run = null;

            // With test results, each result arrives with its test and status, and the run comes
            // with its type and scope. TestResults is included twice so that both ThenInclude
            // branches load.
            if (includeTestResults)
            {
                run = domainContext.Runs
                    .Include(r => r.TestResults)
                    .ThenInclude(tr => tr.Test)
                    .Include(r => r.RunType)
                    .Include(r => r.RunScope)
                    .Include(r => r.TestResults)
                    .ThenInclude(tr => tr.Status)
                    .FirstOrDefault(r => r.RunId.Equals(runId));
            }
            else
            {
                // Without results, only the run type is loaded alongside the run.
                run = domainContext.Runs.Include(r => r.RunType).FirstOrDefault(r => r.RunId.Equals(runId));
            }

            if (run == null)
            {
                throw new NotExistsException();
            }

            return Task.FromResult(run);
        }

        /// <inheritdoc />
        public Task<List<Run>> GetAllRunsAsync(params RunTypeEnum[] runTypes)
        {
            List<Run> result;

            // A null or empty filter means all runs. Otherwise the enum values are converted to
            // their integer IDs and matched against RunTypeId.
            if (runTypes == null || runTypes.Length == 0)
            {
                result = domainContext.Runs
                                   .Include(r => r.RunType)
                                   .ToList();
            }
            else
            {
                List<int> runTypeIds = runTypes
                   .Select(rt => (int)rt)
                   .ToList();

                result = domainContext.Runs
                                   .Include(r => r.RunType)
                                   .Where(r => runTypeIds.Contains(r.RunTypeId))
                                   .ToList();
            }

            return Task.FromResult(result);
        }
    }
}
