using VELVERO.BrameLia.Server.Domain.Statistics;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace VELVERO.BrameLia.Server.Domain
{
    using VELVERO.BrameLia.Common.Environment;

    public class DomainContext : IdentityDbContext<User, Role, string>
    {
        const string SCHEMA_IDENTITY = "dbo";

        private readonly IEnvironmentInfo environmentInfo;

        public DomainContext(DbContextOptions<DomainContext> options, IEnvironmentInfo environmentInfo) : base(options)
        {
            this.environmentInfo = environmentInfo;
        }

        public virtual DbSet <UserSetting> UserSettings { get; set; }

        public virtual DbSet <Datasource> Datasources { get; set; }

        public virtual DbSet <Suite> Suites { get; set; }

        public virtual DbSet <SuiteScheduling> SuiteSchedulings { get; set; }

        public virtual DbSet<SuiteTest> SuiteTests { get; set; }
        
        public virtual DbSet <Test> Tests { get; set; }

        public virtual DbSet <TestRule> TestRules { get; set; }

        public virtual DbSet <Probe> Probes { get; set; }

        public virtual DbSet<DynamicProbe> DynamicProbes { get; set; }

        public virtual DbSet<StaticProbe> StaticProbes { get; set; }

        public virtual DbSet <TestResult> TestResults { get; set; }

        public virtual DbSet <ProbeValue> ProbeValues { get; set; }

        public virtual DbSet <TestResultDefect> TestResultDefects { get; set; }

        public virtual DbSet <Run> Runs { get; set; }

        public virtual DbSet <Dialect> Dialects { get; set; }
        public virtual DbSet <TestResultStatus> TestResultStatus { get; set; }
        public virtual DbSet <RunType> RunTypes { get; set; }
        public virtual DbSet <ProbeValueStatus> ProbeValueStatus { get; set; }
        public virtual DbSet <Method> Methods { get; set; }

        public virtual DbSet <TestParameter> Parameters { get; set; }

        public virtual DbSet <RunScope> RunScopes { get; set; }
        public virtual DbSet <Instance> Instances { get; set; }

        public virtual DbSet <InstanceParameter> InstanceParameters { get; set; }
        public virtual DbSet <Alert> Alerts { get; set; }
        public virtual DbSet <AlertTrigger> AlertTriggers { get; set; }
        public virtual DbSet <AlertHandler> AlertHandlers { get; set; }
        public virtual DbSet <AlertActionLog> AlertActionLogs { get; set; }
        public virtual DbSet <Snippet> Snippets { get; set; }
        public virtual DbSet <SnippetCategory> SnippetCategories { get; set; }
        public virtual DbSet <ParameterList> ParameterLists { get; set; }
        public virtual DbSet <ParameterListField> ParameterListFields { get; set; }
        public virtual DbSet <ParameterListItem> ParameterListItems { get; set; }
        public virtual DbSet <ScriptMethod> ScriptMethods { get; set; }
        public virtual DbSet <Issue> Issues { get; set; }
        public virtual DbSet <IssueHistoryItem> IssueHistoryItems { get; set; }
        public virtual DbSet <IssueTestResult> IssueTestResults { get; set; }
        public virtual DbSet <Package> Packages { get; set; }
        public virtual DbSet <Publisher> Publishers { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
#if DEBUG
            optionsBuilder.EnableSensitiveDataLogging();
#endif
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating (builder);

            builder.Entity<InstanceParameter>().Property(p => p.IsEncrypted).HasDefaultValue(false);

            builder.Entity <UnitTranslation>().HasKey(e => new
            {
                e.EntityKey,
                e.LanguageId,

            });
            builder.Entity <MethodTranslation>().HasKey(e => new
            {
                e.EntityKey,
                e.LanguageId,

            });

            // this is required to support decimals with precision
            builder
                .Entity <TestParameter>()
                .Property(p => p.ValueNumeric)
                .HasColumnType("decimal(18, 6)");

            builder
                .Entity <ParameterListField>()
                .Property(p => p.AllowedValues)
                .HasDefaultValue("");

            builder.Entity <Probe>().Property(p => p.IsActive).HasDefaultValue(true);
            builder.Entity <Probe>().Property(p => p.Name).HasDefaultValue("");

            // static and dynamic probes do not have their own id's/are not saved in Probes
            builder
                .Entity<DynamicProbe>()
                .Property(p => p.ProbeId)
                .ValueGeneratedNever();

            builder
                .Entity<StaticProbe>()
                .Property(p => p.ProbeId)
                .ValueGeneratedNever();


            builder.Entity<ProbeValue>(entity =>
            {
                entity.HasOne(p => p.Probe)
                    .WithMany(x => x.Values)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            builder.Entity <TestRule>(entity =>
            {
                entity
                    .HasOne(p => p.BoundToProbe)
                    .WithMany()
                    .IsRequired(false);

                entity
                    .Property(p => p.FaultTolerance)
                    .HasColumnType("decimal(18, 6)");
            });
            
            builder.Entity <TestRuleResult>(entity =>
            {
                entity
                    .HasOne(trr => trr.TestResult)
                    .WithMany(x => x.RuleResults)
                    .OnDelete(DeleteBehavior.Cascade);

                entity
                    .HasOne(trr => trr.TestRule)
                    .WithMany(x => x.Results)
                    .OnDelete(DeleteBehavior.Restrict);
                entity.Property(p => p.FaultTolerance)
                    .HasColumnType("decimal(18, 6)");
                entity.Property(p => p.Successrate)
                    .HasColumnType("decimal(18, 6)");
            });


            builder.Entity <TestResultDefect>(entity =>
            {
                entity.HasOne(e => e.TestRuleResult)
                    .WithMany(x => x.Defects)
                    .IsRequired(false)
                    .OnDelete(DeleteBehavior.Restrict);
            });


            builder.Entity <TestResultDefectStats>(entity =>
            {
                entity
                    .HasOne(e => e.TestRuleResult)
                    .WithMany(x => x.DefectStats)
                    .IsRequired(false)
                    .OnDelete(DeleteBehavior.Restrict);
            });


            builder.Entity <Test>(entity =>
            {
                entity.Property(p => p.IssueProcessingString).HasDefaultValue("DISABLED");
                entity
                    .Property(p => p.IsTemplate)
                    .HasDefaultValue(false);
            });

            builder
                .Entity <SuiteTest>()
                .HasKey((e) => new
                {
                    TestId = e.TestId,
                    SuiteId = e.SuiteId,
                });

            builder.Entity <Run>().Property(t => t.RunScopeId).HasDefaultValue(0);

            builder.Entity <PackageTranslation>().HasKey(e => new
            {
                e.EntityKey,
                e.LanguageId,

            });


            builder.Entity <Issue>()
                .Property(i => i.Priority)
                .HasDefaultValue(IssuePriority.Medium);
            
            builder.Entity <IssueTestResult>()
                .HasOne(itr => itr.TestResultDefect)
                .WithMany(d => d.Issues)
                .OnDelete(DeleteBehavior.Restrict);

            builder.Entity <IssueTestResult>()
                .HasOne(itr => itr.TestResult)
                .WithMany(d => d.Issues)
                .OnDelete(DeleteBehavior.Restrict);

            builder
                .Entity <AlertTrigger>()
                .Property(p => p.Graph)
                .HasDefaultValue("{}");
            builder.Entity <AlertActionLog>(entity =>
            {
                entity.HasIndex(aal => aal.AlertActionId);
            });

            builder
                .Entity <Snippet>()
                .Property(p => p.SnippetCategoryId)
                .HasDefaultValue(1);

            if (environmentInfo != null && !environmentInfo.IsEntityFrameworkCommand)
            {

                builder.Entity<TestResultsPerTest>();
                builder.Entity<LastSuiteRunStats>();
            }
            builder.Entity<IdentityRoleClaim<string>>().ToTable(name: "RoleClaims", schema: SCHEMA_IDENTITY).Property(p => p.Id).HasColumnName("RoleClaimId");
            // for security reasons, we will just allow 450 chars to the key, and 2000 chars max to the value.
            // otherwise this will be a bottle neck for the generation of indexes at the sql server db layer.
            builder.Entity<IdentityRoleClaim<string>>().Property(p => p.ClaimType).HasMaxLength(450);
            builder.Entity<IdentityRoleClaim<string>>().Property(p => p.ClaimValue).HasMaxLength(2000);

            builder.Entity<Role>().ToTable(name: "Roles", schema: SCHEMA_IDENTITY).Property(p => p.Id).HasColumnName("RoleId");
            builder.Entity<Role>().Property(p => p.ConcurrencyStamp).HasMaxLength(50);
            builder
                .Entity<Role>()
                .Property(p => p.RoleType)
                .HasDefaultValue(RoleType.System);


            builder.Entity<IdentityUserClaim<string>>().ToTable(name: "UserClaims", schema: SCHEMA_IDENTITY).Property(p => p.Id).HasColumnName("UserClaimId");
            // for security reasons, we will just allow 450 chars to the key, and 2000 chars max to the value.
            // otherwise this will be a bottle neck for the generation of indexes at the sql server db layer.
            builder.Entity<IdentityUserClaim<string>>().Property(p => p.ClaimType).HasMaxLength(450);
            builder.Entity<IdentityUserClaim<string>>().Property(p => p.ClaimValue).HasMaxLength(2000);
            builder.Entity<IdentityUserLogin<string>>().ToTable(name: "UserLogins", schema: SCHEMA_IDENTITY);
            builder.Entity<IdentityUserLogin<string>>().Property(p => p.ProviderDisplayName).HasMaxLength(450);


            builder.Entity<Microsoft.AspNetCore.Identity.IdentityUserRole<string>>().ToTable(name: "UserRoles", schema: SCHEMA_IDENTITY);

            builder.Entity<Microsoft.AspNetCore.Identity.IdentityUserToken<string>>().ToTable(name: "UserTokens", schema: SCHEMA_IDENTITY);
            builder.Entity<Microsoft.AspNetCore.Identity.IdentityUserToken<string>>().Property(p => p.Value).HasMaxLength(2000);

            builder.Entity<User>().ToTable(name: "Users", schema:SCHEMA_IDENTITY).Property(p => p.Id).HasColumnName("UserId");
            builder.Entity<User>().Property(p => p.PasswordHash).HasMaxLength(100);
            builder.Entity<User>().Property(p => p.Email).HasMaxLength(200);
            builder.Entity<User>().Property(p => p.UserName).HasMaxLength(100);
            builder.Entity<User>().Property(p => p.PhoneNumber).HasMaxLength(50);
            builder.Entity<User>().Property(p => p.SecurityStamp).HasMaxLength(256);
            builder.Entity<User>().Property(p => p.ConcurrencyStamp).HasMaxLength(50);

            builder
                .Entity<User>()
                .Property(p => p.IsEnabled)
                .HasDefaultValue(true);
        }
    }
}
