/*
 * Creates the domain schema on a new database and fills it with fixed seed data: lookup rows taken
 * from engine enums, two languages, six analysis methods with English and German translations, a
 * snippet category, an instance, two system roles and the system user. Seeding happens only when
 * EnsureCreated reports that it created the database, and all of these rows are written in a
 * single SaveChanges call. A separate method adds one API resource with a matching scope to the
 * IdentityServer configuration store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Entities;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server
{
    /// <summary>
    /// Creates the schema from the <see cref="DomainContext"/> model on a new database and adds the lookup rows
    /// that the engine reads: the ids are the values of the enums the engine casts to.
    /// </summary>
    public static class DatabaseSeed
    {
        private const string EngineAssembly = "VELVERO.BrameLia.Server.Engine";
        /// <summary>
        /// Ends with a dot so a type path can be appended; with EngineAssembly it forms an
        /// assembly-qualified type name, e.g. Implementations + "ExactEqual" + ", " +
        /// EngineAssembly gives "VELVERO.BrameLia.Server.Engine.Methods.Implementations.ExactEqual,
        /// VELVERO.BrameLia.Server.Engine".
        /// </summary>
        private const string Implementations = "VELVERO.BrameLia.Server.Engine.Methods.Implementations.";

        /// <summary>
        /// Creates and seeds the database unless it exists already; true when it was created.
        /// </summary>
        public static bool EnsureCreatedAndSeeded(DomainContext domainContext)
        {
            // EnsureCreated returns false when the database already exists, so an existing
            // database is never seeded twice; the caller uses this false to skip creating the
            // IdentityServer store tables as well.
            if (!domainContext.Database.EnsureCreated())
            {
                return false;
            }

            // Each lookup row takes its id from the enum's numeric value and its name from the
            // member name; Description is left empty.
            domainContext.TestResultStatus.AddRange(rows<TestResultStatusEnum>().Select(r => new TestResultStatus { TestResultStatusId = r.id, Name = r.name, Description = "" }));
            domainContext.ProbeValueStatus.AddRange(rows<ProbeValueStatusEnum>().Select(r => new ProbeValueStatus { ProbeValueStatusId = r.id, Name = r.name, Description = "" }));
            domainContext.RunTypes.AddRange(rows<RunTypeEnum>().Select(r => new RunType { RunTypeId = r.id, Name = r.name, Description = "" }));
            domainContext.RunScopes.AddRange(rows<RunScopeEnum>().Select(r => new RunScope { RunScopeId = r.id, Name = r.name, Description = "" }));
            domainContext.Dialects.AddRange(rows<DialectType>().Select(r => new Dialect { DialectId = r.id, Name = r.name }));

            // Fixed ids 1 and 2; the translations below reference these same instances, so EF
            // inserts each language once.
            var english = new Language { LanguageId = 1, Code = "en", Name = "English" };
            var german = new Language { LanguageId = 2, Code = "de", Name = "Deutsch" };
            domainContext.AddRange(english, german);

            // Pre-incremented below, so the methods get Sort 1 to 6 in the order of this array.
            var sort = 0;
            foreach (var (methodId, uniqueName, implementation, name) in new[]
                     {
                         (new Guid("1c6b3a1e-5a49-4c1e-9d0c-6a1f7b0e2a01"), "ExactEqual", "ExactEqual", "Exact equality"),
                         (new Guid("1c6b3a1e-5a49-4c1e-9d0c-6a1f7b0e2a02"), "ApproxEqual", "ApproxEqual", "Approximate equality"),
                         (new Guid("1c6b3a1e-5a49-4c1e-9d0c-6a1f7b0e2a03"), "NotEqual", "NotEqual", "Inequality"),
                         (new Guid("1c6b3a1e-5a49-4c1e-9d0c-6a1f7b0e2a04"), "QueryDuration", "QueryDuration", "Query duration"),
                         (new Guid("83760781-ba96-48c5-b4e6-9c2eb58eec34"), "TestRules", "TestRules.TestRulesMethod", "Test rules"),
                         (new Guid("1c6b3a1e-5a49-4c1e-9d0c-6a1f7b0e2a06"), "SchemaDrift", "SchemaDrift.SchemaDriftMethod", "Schema drift")
                     })
            {
                domainContext.Methods.Add(new Method
                {
                    MethodId = methodId,
                    UniqueName = uniqueName,
                    Sort = ++sort,
                    Implementation = Implementations + implementation + ", " + EngineAssembly,
                    Translations = new List<MethodTranslation>
                    {
                        new MethodTranslation { Language = english, Name = name, Description = name },
                        new MethodTranslation { Language = german, Name = name, Description = name }
                    }
                });
            }

            domainContext.SnippetCategories.Add(new SnippetCategory { SnippetCategoryId = 1, Name = "General" });
            domainContext.Instances.Add(new Instance { InstanceId = 1, DisplayName = "default", FrontendUrl = "" });
            foreach (var role in new[] { "Admin", "User" })
            {
                // Identity looks roles up by their normalized name, so it is set here as the
                // upper-case name, e.g. "ADMIN".
                domainContext.Roles.Add(new Role(role) { NormalizedName = role.ToUpperInvariant(), RoleType = RoleType.System, Description = role });
            }

            // the system's own user (Common.SystemUserId), recorded as the creator of what the system does by itself (issues)
            domainContext.Users.Add(new User { Id = Common.Constants.Common.SystemUserId, UserName = "system", NormalizedUserName = "SYSTEM", Fullname = "System", IsEnabled = true });

            // One save inserts every row added above; nothing is written to the database before
            // this line.
            domainContext.SaveChanges();
            return true;
        }

        /// <summary>
        /// The API resource whose scope API clients get their tokens for.
        /// </summary>
        public static void SeedConfigurationStore(ConfigurationDbContext configurationContext)
        {
            configurationContext.ApiResources.Add(new ApiResource
            {
                Name = ApiResourceName,
                DisplayName = "VELVERO.BrameLia API",
                Enabled = true,
                Scopes = new List<ApiScope> { new ApiScope { Name = ApiResourceName, DisplayName = "VELVERO.BrameLia API" } }
            });
            configurationContext.SaveChanges();
        }

        /// <summary>
        /// The scope of the server's API.
        /// </summary>
        public const string ApiResourceName = "bramelia";

        /// <summary>
        /// Pairs each enum value with its name, e.g. a member X with value 2 gives (2, "X");
        /// Convert.ToInt32 throws OverflowException for a value outside the int range.
        /// </summary>
        private static IEnumerable<(int id, string name)> rows<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues<TEnum>().Select(value => (Convert.ToInt32(value), value.ToString()));
        }
    }
}
