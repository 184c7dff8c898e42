/*
 * Runs one stored SQL script as this step's only forward change, and records the full entity model
 * the database has once the step is applied. Up passes the migration builder, this step's
 * identifier and a script name to the inherited SqlScriptMigrator, then blocks until that work
 * ends. Down is empty, so rolling back past this step leaves in place whatever the script wrote.
 * BuildTargetModel never touches the database: Entity Framework reads it as the model in force
 * after this step and compares against it when the next step is scaffolded. It first declares
 * every table's columns, keys and indexes, then revisits the same types to add foreign keys and
 * delete rules, where Restrict and unset rules keep a delete from reaching one table along two
 * cascade paths.
 */
using VELVERO.BrameLia.Common.EntityFramework.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    /// <summary>
    /// DbContext ties this step to DomainContext, so only that context's migrator lists it, and
    /// Migration gives the id that Entity Framework stores in its history table and sorts steps by;
    /// both attributes read the same constant.
    /// </summary>
    [DbContext(typeof(DomainContext))]
    [Migration(MIGRATION_ID)]
    public class Add_IntegrationClaims : MigrationBase
    {
        /// <summary>
        /// One string serves as both the history id and the lookup key for the script in Up.
        /// Renaming it on a database that already applied this step makes Entity Framework treat
        /// the step as new, so the script runs a second time. Migrations apply in ordinal order of
        /// this id, so its leading digits decide where the step falls among the others.
        /// </summary>
        private const string MIGRATION_ID = "20220707100156_Add_IntegrationClaims";

        /// <summary>
        /// Adds no table, column or index operations to the builder, so the schema this step leaves
        /// is the one described in BuildTargetModel below.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Up is synchronous, so Wait holds the migration thread until the script task
            // finishes. If the task faults, Wait rethrows the failure wrapped in an
            // AggregateException, which escapes Up and stops the migration run at this step.
            this.SqlScriptMigrator.ExecuteSqlScriptAsync(
                    migrationBuilder,
                    MIGRATION_ID,
                    "Create_Integration_RoleClaims")
                .Wait();
        }

        /// <summary>
        /// Undoing this step removes its row from the history table but keeps the role claim rows
        /// the script added. The RoleClaims model below has no unique index beyond its key, so a
        /// later re-apply adds duplicate claim rows unless the script checks for them itself.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Pure metadata: editing this method changes what Entity Framework believes the schema to
        /// be, never the database itself, so a mismatch only shows when the next step is scaffolded
        /// or compared.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // A MaxIdentifierLength of 128 matches SQL Server's name limit, and Entity Framework
            // shortens any key, index or constraint name it builds beyond that length. Setting
            // IdentityColumn as the model-wide strategy is what turns the int, long and short keys
            // below into IDENTITY columns.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.1-rtm-30846")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("SqlServer:ValueGenerationStrategy",
                    SqlServerValueGenerationStrategy.IdentityColumn);

            // Alert rows carry both an IsDeleted flag and a nullable DeletedAt. The model keeps no
            // rule tying the two together, so either can be set without the other.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert",
                b =>
                {
                    // SQL Server assigns this IDENTITY value on insert and Entity Framework reads
                    // it back after SaveChanges. An explicit non-zero AlertId on insert is refused
                    // unless IDENTITY_INSERT is on. Every other IDENTITY key below behaves the
                    // same way.
                    b.Property<int>("AlertId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // A nullable int with no relationship declared anywhere in this model, so the
                    // database never checks that it points at an existing row.
                    b.Property<int?>("AlertTemplateId");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    // IsRequired makes the column NOT NULL but still accepts an empty string. A
                    // description longer than 500 characters makes SQL Server reject the insert
                    // with a truncation error instead of cutting the text.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("AlertId");

                    b.ToTable("Alerts",
                        "dbo");
                });

            // A log keyed by a 64-bit identity, so it can grow past the int range that most other
            // tables use.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertActionLog",
                b =>
                {
                    b.Property<long>("AlertActionLogId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // Indexed below but tied to no other table, so several rows, told apart by
                    // AttemptNumber, can share one AlertActionId, and no action row has to exist
                    // for them.
                    b.Property<System.Guid>("AlertActionId");

                    b.Property<string>("AlertHandlerType")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<int>("AttemptNumber");

                    b.Property<System.DateTime>("CreatedAt");

                    // The property and the column have different names, so raw SQL has to use
                    // Payload. With no max length the column becomes nvarchar(max), and IsRequired
                    // forbids null.
                    b.Property<string>("PayloadString")
                        .IsRequired()
                        .HasColumnName("Payload");

                    // Stored as text under the column name Status and capped at 50 characters. A
                    // longer value fails on save rather than being cut.
                    b.Property<string>("StatusString")
                        .IsRequired()
                        .HasColumnName("Status")
                        .HasMaxLength(50);

                    b.HasKey("AlertActionLogId");

                    // Speeds up fetching every attempt for one action. It is not unique, so
                    // repeated ids are expected.
                    b.HasIndex("AlertActionId");

                    b.ToTable("AlertActionLogs",
                        "dbo");
                });

            // Handlers belong to exactly one alert through AlertId, and the cascade rule declared
            // later deletes them along with their alert.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler",
                b =>
                {
                    b.Property<int>("AlertHandlerId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AlertId");

                    // Mapped to SQL Server's xml type under the column name Configuration. Null is
                    // allowed, but any non-null text must parse as XML or the database rejects the
                    // write.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("Configuration")
                        .HasColumnType("xml");

                    b.Property<string>("HandlerType")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("AlertHandlerId");

                    // This index backs the AlertId foreign key added in the relationship section,
                    // so loading an alert's handlers does not scan the table.
                    b.HasIndex("AlertId");

                    b.ToTable("AlertHandlers",
                        "dbo");
                });

            // Triggers hang off one alert. Events, scopes, statuses, suites, tags and tests are
            // each stored as one bounded string, not as related rows.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger",
                b =>
                {
                    b.Property<int>("AlertTriggerId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AlertId");

                    b.Property<string>("EventScopes")
                        .HasMaxLength(100);

                    b.Property<string>("Events")
                        .HasMaxLength(100);

                    // ValueGeneratedOnAdd together with a default means Entity Framework leaves
                    // Graph out of the INSERT when the property holds null, so SQL Server fills in
                    // {}. An empty string is sent as is and does not trigger the default.
                    b.Property<string>("Graph")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue("{}");

                    b.Property<bool>("IsCustomized");

                    b.Property<string>("Script");

                    b.Property<string>("Status")
                        .HasMaxLength(100);

                    // Suites, Tags and Tests allow up to 500 characters each, while Events,
                    // EventScopes and Status stop at 100. A longer list fails the save.
                    b.Property<string>("Suites")
                        .HasMaxLength(500);

                    b.Property<string>("Tags")
                        .HasMaxLength(500);

                    b.Property<string>("Tests")
                        .HasMaxLength(500);

                    b.HasKey("AlertTriggerId");

                    // Backs the cascade from Alert declared later, so deleting an alert quickly
                    // finds and removes its triggers.
                    b.HasIndex("AlertId");

                    b.ToTable("AlertTriggers",
                        "dbo");
                });

            // Holds a connection string both as plain text and as an encrypted varbinary(max).
            // Both are nullable, and no rule in the model makes either one required.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource",
                b =>
                {
                    b.Property<int>("DatasourceId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // An xml column named ConfigurationXml. As with the other xml columns,
                    // malformed text is refused by SQL Server.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("ConfigurationXml")
                        .HasColumnType("xml");

                    b.Property<string>("ConnectionString").HasColumnName("ConnectionString");

                    b.Property<byte[]>("ConnectionStringEncrypted");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // A required foreign key, so every datasource must name an existing dialect.
                    // The cascade declared later means deleting that dialect removes the
                    // datasource too.
                    b.Property<int>("DialectId");

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // The Type column is required text, at most 100 characters. Empty is allowed,
                    // null is not.
                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    b.HasKey("DatasourceId");

                    b.HasIndex("DialectId");

                    b.ToTable("Datasources",
                        "dbo");
                });

            // A small lookup table. Through the cascades declared later, deleting a Dialect
            // deletes its datasources and, in turn, their dynamic probes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Dialect",
                b =>
                {
                    b.Property<int>("DialectId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("DialectId");

                    b.ToTable("Dialects",
                        "dbo");
                });

            // Keyed by ProbeId with no value generation, so the caller must supply the id on
            // insert. No relationship is declared for ProbeId here, so the database does not check
            // it against any other table.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe",
                b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<string>("Column")
                        .HasMaxLength(1000);

                    b.Property<int>("DatasourceId");

                    b.Property<System.DateTime?>("DeletedAt");

                    // Required text in the column Extraction, at most 100 characters.
                    b.Property<string>("ExtractionString")
                        .IsRequired()
                        .HasColumnName("Extraction")
                        .HasMaxLength(100);

                    b.Property<string>("Filter")
                        .HasMaxLength(1000);

                    b.Property<string>("Function")
                        .HasMaxLength(1000);

                    b.Property<string>("IdentityColumn")
                        .HasMaxLength(1000);

                    b.Property<bool>("IsDeleted");

                    // The query text is required and unbounded. QueryTimeout is a plain non-null
                    // int with no default, so an unset value is stored as 0.
                    b.Property<string>("Query")
                        .IsRequired();

                    b.Property<int>("QueryTimeout");

                    b.HasKey("ProbeId");

                    // Backs the cascade from Datasource, which deletes these dynamic probes when
                    // their datasource goes.
                    b.HasIndex("DatasourceId");

                    b.ToTable("Probes_Dynamic",
                        "dbo");
                });

            // Instance settings, including SMTP details. The user name and password are stored
            // only as encrypted bytes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Instance",
                b =>
                {
                    b.Property<int>("InstanceId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("DisplayName")
                        .HasMaxLength(100);

                    b.Property<string>("EmailSenderAddress")
                        .HasMaxLength(200);

                    b.Property<string>("EmailSenderName")
                        .HasMaxLength(200);

                    // The only required setting here. Empty is accepted, but a null FrontendUrl
                    // fails the insert.
                    b.Property<string>("FrontendUrl")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("HeaderBgColor")
                        .HasMaxLength(25);

                    b.Property<bool>("SmtpAuthenticate");

                    b.Property<string>("SmtpHost")
                        .HasMaxLength(200);

                    // Encrypted bytes go into a varbinary(500) column named SmtpPassword.
                    // Ciphertext longer than 500 bytes fails on save, and null means no password
                    // is stored.
                    b.Property<byte[]>("SmtpPasswordEncrypted")
                        .HasColumnName("SmtpPassword")
                        .HasMaxLength(500);

                    // SmtpPort, SmtpSSL and SmtpAuthenticate are non-null with no database
                    // default, so an unset entity writes 0 and false.
                    b.Property<int>("SmtpPort");

                    b.Property<bool>("SmtpSSL");

                    // Same storage as the password: varbinary(500) under the column name
                    // SmtpUsername, nullable.
                    b.Property<byte[]>("SmtpUsernameEncrypted")
                        .HasColumnName("SmtpUsername")
                        .HasMaxLength(500);

                    b.HasKey("InstanceId");

                    b.ToTable("Instances",
                        "dbo");
                });

            // Named parameters attached to an instance, with each value stored as JSON text and a
            // free-form Type string.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter",
                b =>
                {
                    b.Property<int>("InstanceParameterId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("InstanceId");

                    // The default of false matches the CLR default for bool, so whether Entity
                    // Framework sends the value or the database fills it in, an unset flag ends up
                    // false.
                    b.Property<bool>("IsEncrypted")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    // Required nvarchar(max). Null fails, but the database does not check that the
                    // text is valid JSON.
                    b.Property<string>("ValueJson")
                        .IsRequired();

                    b.HasKey("InstanceParameterId");

                    b.HasIndex("InstanceId");

                    // Unlike every other table, no schema is given here, so the table goes to the
                    // connection's default schema rather than being pinned to dbo.
                    b.ToTable("InstanceParameters");
                });

            // Issues use a 64-bit identity key, carry four optional user references, and are
            // protected from lost updates by a row version.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue",
                b =>
                {
                    b.Property<long>("IssueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // The four user id columns are nullable strings. The relationships declared
                    // later make each an optional foreign key to Users, with no database cascade.
                    b.Property<string>("AssignedToUserId");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("DeletedByUserId");

                    // The column type is set explicitly to nvarchar(MAX), which matches what an
                    // unbounded required string would get anyway.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(MAX)");

                    b.Property<string>("Identifier")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("OwnedByUserId");

                    // Because the default is applied on add, Entity Framework omits Priority from
                    // the INSERT while it holds the CLR default 0. So an issue saved with Priority
                    // 0 is stored as 30, and only non-zero values are written as given.
                    b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(30);

                    // A concurrency token that is generated on both add and update is what makes
                    // the SQL Server provider map this byte array to rowversion. Entity Framework
                    // puts the original value in the WHERE clause of each UPDATE and DELETE. If
                    // another writer changed the row first, no rows match and SaveChanges throws
                    // DbUpdateConcurrencyException.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate();

                    // A plain int with no lookup table and no default, so any integer is accepted
                    // and an unset status is stored as 0.
                    b.Property<int>("Status");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("IssueId");

                    // Each user reference gets its own index, which backs its foreign key and lets
                    // issues be found by assignee, creator, deleter or owner.
                    b.HasIndex("AssignedToUserId");

                    b.HasIndex("CreatedByUserId");

                    b.HasIndex("DeletedByUserId");

                    b.HasIndex("OwnedByUserId");

                    b.ToTable("Issues",
                        "dbo");
                });

            // History rows record field changes on an issue. Each value type has its own column,
            // both for the old value and for the new one.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem",
                b =>
                {
                    b.Property<long>("IssueHistoryItemId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Action")
                        .IsRequired();

                    b.Property<System.DateTime>("CreatedAt");

                    // Required, and tied to Users with a cascade in the relationship section, so
                    // deleting a user also deletes every history row that user created.
                    b.Property<string>("CreatedByUserId")
                        .IsRequired();

                    b.Property<string>("Field");

                    b.Property<long>("IssueId");

                    // A non-null Guid with no generation, so the caller must set it. Rows that
                    // share it are meant to be read as one group.
                    b.Property<System.Guid>("ItemGroup");

                    // Only the column that fits a change's type is expected to be filled. All of
                    // these are nullable, so the model does not enforce which one is set.
                    b.Property<bool?>("OldValueBoolean");

                    b.Property<System.DateTime?>("OldValueDateTime");

                    b.Property<string>("OldValueFormatted");

                    b.Property<decimal?>("OldValueNumeric");

                    b.Property<string>("OldValueString");

                    b.Property<long?>("RelatedObjectId");

                    b.Property<string>("RelatedObjectType");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<System.DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    // IssueId is a required long that points at the issue's 64-bit key. Its
                    // cascade removes history rows along with their issue.
                    b.HasKey("IssueHistoryItemId");

                    b.HasIndex("CreatedByUserId");

                    b.HasIndex("IssueId");

                    b.ToTable("IssueHistoryItems",
                        "dbo");
                });

            // Links issues to test results, and optionally to one defect of that result. The link
            // has its own identity key.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult",
                b =>
                {
                    b.Property<long>("IssueTestResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<System.DateTime>("CreatedAt");

                    // No unique index covers IssueId together with TestResultId, so the same issue
                    // and result can be linked more than once.
                    b.Property<long>("IssueId");

                    // Nullable: a link can name a whole test result without pointing at one of its
                    // defects.
                    b.Property<long?>("TestResultDefectId");

                    b.Property<long>("TestResultId");

                    b.HasKey("IssueTestResultId");

                    b.HasIndex("IssueId");

                    b.HasIndex("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.ToTable("IssueTestResults",
                        "dbo");
                });

            // The languages that the Tx translation tables hang off. Code is limited to 8
            // characters and may be null.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Language",
                b =>
                {
                    b.Property<int>("LanguageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Code")
                        .HasMaxLength(8);

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.HasKey("LanguageId");

                    b.ToTable("Languages",
                        "dbo");
                });

            // A Guid key with ValueGeneratedOnAdd, so Entity Framework creates a Guid on the
            // client during insert whenever none was set.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Method",
                b =>
                {
                    b.Property<System.Guid>("MethodId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Implementation")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<int>("Sort");

                    // No unique index is declared, so the database accepts two methods with the
                    // same UniqueName.
                    b.Property<string>("UniqueName")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("MethodId");

                    b.ToTable("Methods",
                        "dbo");
                });

            // One row per method per language. The composite key rejects a second translation for
            // the same pair.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation",
                b =>
                {
                    b.Property<System.Guid>("EntityKey");

                    b.Property<int>("LanguageId");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    b.Property<string>("Help")
                        .HasMaxLength(100);

                    b.Property<string>("Icon")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // EntityKey leads the composite key, so lookups by method already use the
                    // key's index. Only LanguageId needs the separate index below.
                    b.HasKey("EntityKey",
                        "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("MethodsTx",
                        "dbo");
                });

            // Package files are stored as required bytes in varbinary(max), together with a
            // version string and a comma-free nothing-checked category string of up to 250
            // characters.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package",
                b =>
                {
                    b.Property<int>("PackageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Categories")
                        .IsRequired()
                        .HasMaxLength(250);

                    b.Property<string>("GlobalId")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Required means an empty byte array is accepted while null is not.
                    b.Property<byte[]>("PackageData")
                        .IsRequired();

                    // A required Guid foreign key. The cascade declared later deletes a
                    // publisher's packages and, in turn, their translations.
                    b.Property<System.Guid>("PublisherId");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasMaxLength(25);

                    b.HasKey("PackageId");

                    b.HasIndex("PublisherId");

                    b.ToTable("Packages",
                        "dbo");
                });

            // Same translation pattern as methods, except EntityKey is an int that matches
            // Package's identity key.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation",
                b =>
                {
                    b.Property<int>("EntityKey");

                    b.Property<int>("LanguageId");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    b.Property<string>("HelpUrl")
                        .HasMaxLength(250);

                    // Icon has no length limit, unlike the 100-character Icon on method
                    // translations.
                    b.Property<string>("Icon");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("EntityKey",
                        "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("PackagesTx",
                        "dbo");
                });

            // Code is required but not indexed or unique, so duplicate codes are accepted.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterList",
                b =>
                {
                    b.Property<int>("ParameterListId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ParameterListId");

                    b.ToTable("ParameterLists",
                        "dbo");
                });

            // Fields describe the columns of a parameter list, and Sort orders them. Nothing stops
            // two fields from sharing a Sort value.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField",
                b =>
                {
                    b.Property<int>("ParameterListFieldId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // Leaving AllowedValues null on insert lets the database default apply instead
                    // of failing the NOT NULL rule. An explicit value is always stored as sent.
                    b.Property<string>("AllowedValues")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue("");

                    b.Property<string>("DataType")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<int>("ParameterListId");

                    b.Property<int>("Sort");

                    b.HasKey("ParameterListFieldId");

                    b.HasIndex("ParameterListId");

                    b.ToTable("ParameterListFields",
                        "dbo");
                });

            // The rows of a parameter list, each holding its data as required JSON text. IsActive
            // and IsDeleted have no defaults, so unset flags are stored as false.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem",
                b =>
                {
                    b.Property<long>("ParameterListItemId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("DataJson")
                        .IsRequired();

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<int>("ParameterListId");

                    b.Property<int>("Sort");

                    b.HasKey("ParameterListItemId");

                    b.HasIndex("ParameterListId");

                    b.ToTable("ParameterListItems",
                        "dbo");
                });

            // Probes belong to a test, and the cascade declared later deletes them along with it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe",
                b =>
                {
                    b.Property<int>("ProbeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    // Because this bool has a database default of true, Entity Framework omits it
                    // from the INSERT whenever it holds false. A new probe saved with IsActive
                    // false is therefore stored as true; setting false only takes effect on a
                    // later update.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDeleted");

                    // A null Name on insert lets the database default supply an empty string,
                    // which keeps the NOT NULL rule satisfied.
                    b.Property<string>("Name")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100)
                        .HasDefaultValue("");

                    // A plain int with no uniqueness, so two probes of one test may share a
                    // Number.
                    b.Property<int>("Number");

                    b.Property<int>("TestId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("Probes",
                        "dbo");
                });

            // One measured value per probe per test result, with timing figures, the query used,
            // and typed value columns.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue",
                b =>
                {
                    b.Property<long>("ProbeValueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // These durations are nullable doubles with no unit recorded in the model, so
                    // each one can be missing independently.
                    b.Property<double?>("CacheDuration");

                    b.Property<double?>("ConvertDuration");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<double?>("Duration");

                    b.Property<string>("Exception");

                    b.Property<double?>("OtherDuration");

                    b.Property<int>("ProbeId");

                    b.Property<string>("Query");

                    b.Property<double?>("ReadDuration");

                    // The property is StatusId but the column is ProbeValueStatusId, which is the
                    // name raw SQL must use.
                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

                    b.Property<long>("TestResultId");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<System.DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<string>("ValueJson");

                    // A decimal with no column type falls back to the provider's decimal(18,2), so
                    // only two decimal places survive. For example, 1.23456 comes back as a
                    // two-place value, unlike the decimal(18, 6) columns on rules and parameters.
                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    // All three foreign keys are indexed. ProbeId deletes are restricted while
                    // TestResultId and StatusId cascade, as declared in the relationship section.
                    b.HasKey("ProbeValueId");

                    b.HasIndex("ProbeId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestResultId");

                    b.ToTable("ProbeValues",
                        "dbo");
                });

            // A status lookup whose table name is the singular ProbeValueStatus, unlike most
            // tables here.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValueStatus",
                b =>
                {
                    b.Property<int>("ProbeValueStatusId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeValueStatusId");

                    b.ToTable("ProbeValueStatus",
                        "dbo");
                });

            // Publishers are keyed by a client-generated Guid and own packages through a cascade.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Publisher",
                b =>
                {
                    b.Property<System.Guid>("PublisherId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("LogoImage")
                        .HasMaxLength(250);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("Url")
                        .HasMaxLength(250);

                    b.HasKey("PublisherId");

                    b.ToTable("Publishers",
                        "dbo");
                });

            // The role type of the identity system. Its string key lives in a column named RoleId
            // and, having no max length, becomes nvarchar(450), the default the SQL Server
            // provider gives key strings.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role",
                b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleId");

                    // The identity system's concurrency token: an update whose stamp no longer
                    // matches the stored one affects no rows and raises a concurrency error.
                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedName")
                        .HasMaxLength(256);

                    // The default of 0 equals the CLR default for int, so an unset RoleType is
                    // stored as 0 either way.
                    b.Property<int>("RoleType")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // Unique only where NormalizedName is not null. Any number of roles can lack a
                    // name, but two roles with the same normalized name are rejected.
                    b.HasIndex("NormalizedName")
                        .IsUnique()
                        .HasName("RoleNameIndex")
                        .HasFilter("[NormalizedName] IS NOT NULL");

                    b.ToTable("Roles",
                        "dbo");
                });

            // Runs group test results. They reference a scope and a type, and both delete rules
            // cascade.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run",
                b =>
                {
                    b.Property<long>("RunId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<System.DateTime?>("FinishedAt");

                    // The database default is 0, which equals the CLR default, so an unset scope
                    // is saved as 0. Unless a RunScope row with id 0 exists, that insert violates
                    // the foreign key declared later.
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

                    // Nullable and tied to no table, so its meaning depends on RunScopeId and the
                    // database does not check it.
                    b.Property<int?>("RunScopeIdentifier");

                    b.Property<int>("RunTypeId");

                    b.Property<System.DateTime>("StartedAt");

                    // Deleting a run cascades to its test results and from there to their probe
                    // values, rule results, defects and defect stats. The delete is still refused
                    // if any of those results is linked to an issue, because that link is
                    // Restrict.
                    b.HasKey("RunId");

                    b.HasIndex("RunScopeId");

                    b.HasIndex("RunTypeId");

                    b.ToTable("Runs",
                        "dbo");
                });

            // Lookup of run scopes. Deleting one cascades to every run that uses it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunScope",
                b =>
                {
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("RunScopeId");

                    b.ToTable("RunScopes",
                        "dbo");
                });

            // Lookup of run types. Deleting one cascades to every run of that type and on into
            // their results.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunType",
                b =>
                {
                    b.Property<int>("RunTypeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("RunTypeId");

                    b.ToTable("RunTypes",
                        "dbo");
                });

            // Stored script methods. The body is required, and imports are optional unbounded
            // text.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ScriptMethod",
                b =>
                {
                    b.Property<int>("ScriptMethodId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Body")
                        .IsRequired();

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<string>("Imports");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ScriptMethodId");

                    b.ToTable("ScriptMethods",
                        "dbo");
                });

            // Snippets with a required code and name, grouped into categories.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Snippet",
                b =>
                {
                    b.Property<int>("SnippetId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Body");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description");

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // With a default of 1, a snippet saved while SnippetCategoryId is still 0 is
                    // stored under category 1. So a category with id 1 must exist for such inserts
                    // to pass the foreign key.
                    b.Property<int>("SnippetCategoryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("SnippetCategoryId")
                        .HasDefaultValue(1);

                    b.HasKey("SnippetId");

                    b.HasIndex("SnippetCategoryId");

                    b.ToTable("Snippets",
                        "dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SnippetCategory",
                b =>
                {
                    b.Property<int>("SnippetCategoryId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SnippetCategoryId");

                    b.ToTable("SnippetCategories",
                        "dbo");
                });

            // Like the dynamic probe, keyed by a ProbeId that is never generated, so the caller
            // supplies it. Each fixed value is held in a typed nullable column.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.StaticProbe",
                b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<bool>("IsDeleted");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<System.DateTime?>("ValueDateTime");

                    // A decimal without a column type, so the stored value keeps two decimal
                    // places.
                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeId");

                    b.ToTable("Probes_Static",
                        "dbo");
                });

            // Suites have no deletion flag, so they are only removed by a real delete, which
            // cascades to their schedulings and test links.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Suite",
                b =>
                {
                    b.Property<int>("SuiteId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ControlScript");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SuiteId");

                    b.ToTable("Suites",
                        "dbo");
                });

            // Schedules for a suite. CronExpression is nullable, and a time zone can be given by
            // an IANA id, a Windows id, or neither.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling",
                b =>
                {
                    b.Property<int>("SuiteSchedulingId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("CronExpression")
                        .HasMaxLength(500);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // No default is declared, so a new schedule is stored with whatever IsActive
                    // holds, false when unset.
                    b.Property<bool>("IsActive");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<int>("SuiteId");

                    b.Property<string>("TimeZoneIanaId")
                        .HasMaxLength(50);

                    b.Property<string>("TimeZoneWindowsId")
                        .HasMaxLength(50);

                    b.HasKey("SuiteSchedulingId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteSchedulings",
                        "dbo");
                });

            // The join between suites and tests. The composite key allows each pair only once.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest",
                b =>
                {
                    b.Property<int>("TestId");

                    b.Property<int>("SuiteId");

                    b.HasKey("TestId",
                        "SuiteId");

                    // TestId leads the key, so only SuiteId needs its own index for lookups from
                    // the suite side.
                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteTests",
                        "dbo");
                });

            // Tests point at a Method by Guid and own probes, rules, parameters and suite links,
            // all of which cascade when the test is deleted.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test",
                b =>
                {
                    b.Property<int>("TestId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ControlScript");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("DocumentationUrl")
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    // The default is false, the same as the CLR default, so saving with IsTemplate
                    // unset or false gives the same result.
                    b.Property<bool>("IsTemplate")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false);

                    // Stored in the column IssueProcessing. A null value on insert is left out, so
                    // the database fills in DISABLED, while any explicit string of up to 100
                    // characters is written as given.
                    b.Property<string>("IssueProcessingString")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnName("IssueProcessing")
                        .HasMaxLength(100)
                        .HasDefaultValue("DISABLED");

                    // A required foreign key to Method with a cascade, so deleting a method also
                    // deletes every test built on it.
                    b.Property<System.Guid>("MethodId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Status and Tags are unbounded nullable text with no lookup table behind
                    // them.
                    b.Property<string>("Status");

                    b.Property<string>("Tags");

                    b.HasKey("TestId");

                    b.HasIndex("MethodId");

                    b.ToTable("Tests",
                        "dbo");
                });

            // Parameter values of a test, stored in the table Parameters.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter",
                b =>
                {
                    b.Property<int>("ParameterId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // A required Guid with no declared relationship, so the database does not
                    // check it against any method parameter.
                    b.Property<System.Guid>("MethodParameterId");

                    b.Property<int>("TestId");

                    // decimal(18, 6) keeps six digits after the point and twelve before it. So
                    // 0.05 is stored as 0.050000, and a value of 10^12 or more fails to save.
                    b.Property<decimal?>("ValueNumeric")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<string>("ValueString");

                    b.HasKey("ParameterId");

                    b.HasIndex("TestId");

                    b.ToTable("Parameters",
                        "dbo");
                });

            // One result per test per run. It carries a status, an optional message and XML
            // payload, and owns defects, rule results, probe values and parameter values.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult",
                b =>
                {
                    b.Property<long>("TestResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Comment");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<string>("Exception");

                    // A required int with no default or uniqueness, so two results of one run can
                    // share a sequence number.
                    b.Property<int>("ExecutionSequence");

                    // A message longer than 1000 characters fails the save with a truncation
                    // error. MessageId is a nullable int tied to no table.
                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<int?>("MessageId");

                    // An xml column named PayloadXml. It may be null, but non-null text must be
                    // well-formed XML.
                    b.Property<string>("PayloadXmlString")
                        .HasColumnName("PayloadXml")
                        .HasColumnType("xml");

                    b.Property<long>("RunId");

                    // Stored as TestResultStatusId. The cascade declared later means deleting a
                    // status row deletes every result that has it.
                    b.Property<int>("StatusId")
                        .HasColumnName("TestResultStatusId");

                    b.Property<int>("TestId");

                    b.HasKey("TestResultId");

                    b.HasIndex("RunId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestId");

                    b.ToTable("TestResults",
                        "dbo");
                });

            // Defects found in a test result, optionally attributed to one rule result and
            // pointing at a probe value by id.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect",
                b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("Code");

                    b.Property<string>("DetailsJson");

                    b.Property<string>("Key")
                        .HasMaxLength(2000);

                    // Required and capped at 4000 characters in the column Location. Key allows
                    // 2000 characters but has no index, so searching by Key scans the table.
                    b.Property<string>("LocationString")
                        .IsRequired()
                        .HasColumnName("Location")
                        .HasMaxLength(4000);

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<string>("PayloadJson");

                    // A nullable long with no relationship, so it is not checked against
                    // ProbeValues and is not cleared when a probe value goes.
                    b.Property<long?>("ProbeValueId");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.HasKey("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefects",
                        "dbo");
                });

            // Per-result counters. Stored and Total are plain non-null ints, and the model does
            // not enforce any relation between them.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats",
                b =>
                {
                    b.Property<long>("TestResultDefectStatsId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("Code");

                    // Like the defect table, ProbeValueId is a bare nullable long and
                    // TestRuleResultId is an optional key whose delete is restricted.
                    b.Property<long?>("ProbeValueId");

                    b.Property<int>("Stored");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.Property<int>("Total");

                    b.HasKey("TestResultDefectStatsId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefectStats",
                        "dbo");
                });

            // Named values recorded with a result. Exactly one of the typed value columns is meant
            // to be used, though the model does not enforce which.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue",
                b =>
                {
                    b.Property<long>("TestResultParameterValueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Nullable, so a value row may exist without a result. The relationship
                    // declared later has no delete rule.
                    b.Property<long?>("TestResultId");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<long?>("ValueInteger");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("TestResultParameterValueId");

                    b.HasIndex("TestResultId");

                    b.ToTable("TestResultParameterValues",
                        "dbo");
                });

            // Lookup of result statuses, again with a singular table name.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultStatus",
                b =>
                {
                    b.Property<int>("TestResultStatusId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("TestResultStatusId");

                    b.ToTable("TestResultStatus",
                        "dbo");
                });

            // Rules belong to a test and may be bound to one probe of that test. Each carries its
            // own scripts and a fault tolerance.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule",
                b =>
                {
                    b.Property<int>("TestRuleId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    // An optional foreign key to Probes with no delete rule, which keeps it from
                    // forming a second cascade path from Test into TestRules.
                    b.Property<int?>("BoundToProbeId");

                    b.Property<System.DateTime>("CreatedAt");

                    b.Property<System.DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    // Held at decimal(18, 6), six decimal places. FaultToleranceType is a plain
                    // int that decides how the figure is read, with no lookup table behind it.
                    b.Property<decimal>("FaultTolerance")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<int>("FaultToleranceType");

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<string>("Imports");

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("PostExecuteScript");

                    b.Property<string>("PreExecuteScript");

                    b.Property<string>("Script");

                    b.Property<int>("TestId");

                    b.HasKey("TestRuleId");

                    b.HasIndex("BoundToProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("TestRules",
                        "dbo");
                });

            // One outcome per rule per test result, with counts held as 64-bit values. The
            // tolerance settings are copied from the rule at the time of the run.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult",
                b =>
                {
                    b.Property<long>("TestRuleResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<System.DateTime>("CreatedAt");

                    // Failures, Processed and Succeeded are independent columns. The model does
                    // not check that Succeeded plus Failures equals Processed.
                    b.Property<long>("Failures");

                    b.Property<decimal>("FaultTolerance")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<int>("FaultToleranceType");

                    b.Property<long>("Processed");

                    b.Property<int>("Status");

                    b.Property<long>("Succeeded");

                    // Kept at six decimal places, so a rate is stored to at most 0.000001
                    // precision.
                    b.Property<decimal>("Successrate")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<long>("TestResultId");

                    b.Property<int>("TestRuleId");

                    b.HasKey("TestRuleResultId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleId");

                    b.ToTable("TestRuleResults",
                        "dbo");
                });

            // The key is a short, so the IDENTITY column is smallint and stops after 32767 rows.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Unit",
                b =>
                {
                    b.Property<short>("UnitId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("GroupCode")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("Sort");

                    b.HasKey("UnitId");

                    b.ToTable("Units",
                        "dbo");
                });

            // Translations of units. EntityKey is a short to match the smallint key of Units.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation",
                b =>
                {
                    b.Property<short>("EntityKey");

                    b.Property<int>("LanguageId");

                    b.Property<string>("NamePlural")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("NameSingular")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("EntityKey",
                        "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("UnitsTx",
                        "dbo");
                });

            // The identity system's user, keyed by a string in the column UserId, extended with
            // name, import and enabled fields.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.User",
                b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserId");

                    b.Property<int>("AccessFailedCount");

                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    // Email holds at most 200 characters while NormalizedEmail allows 256, so the
                    // shorter limit applies first on save.
                    b.Property<string>("Email")
                        .HasMaxLength(200);

                    b.Property<bool>("EmailConfirmed");

                    b.Property<string>("Firstname")
                        .HasMaxLength(200);

                    b.Property<string>("Fullname")
                        .HasMaxLength(400);

                    b.Property<string>("ImportId")
                        .HasMaxLength(200);

                    b.Property<string>("ImportSource")
                        .HasMaxLength(500);

                    // Because of the true default, a new user saved with IsEnabled false is stored
                    // as enabled. The false only sticks when set on a later update.
                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<string>("Lastname")
                        .HasMaxLength(200);

                    b.Property<bool>("LockoutEnabled");

                    b.Property<System.DateTimeOffset?>("LockoutEnd");

                    b.Property<string>("NormalizedEmail")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedUserName")
                        .HasMaxLength(256);

                    // The hash column allows 100 characters, so a hash format longer than that
                    // fails to save.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(100);

                    b.Property<string>("PhoneNumber")
                        .HasMaxLength(50);

                    b.Property<bool>("PhoneNumberConfirmed");

                    b.Property<string>("SecurityStamp")
                        .HasMaxLength(256);

                    b.Property<bool>("TwoFactorEnabled");

                    b.Property<string>("UserName")
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    // EmailIndex is not unique, so two users may share an email at database level.
                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    // Unique only where NormalizedUserName is not null. Users without a name do
                    // not collide, but two equal normalized names are rejected.
                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users",
                        "dbo");
                });

            // Per-user key/value settings. UserId is a required string of up to 450 characters
            // with no foreign key and no index.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting",
                b =>
                {
                    b.Property<int>("UserSettingId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200);

                    // With no relationship to Users, deleting a user leaves that user's settings
                    // in place. With no unique index, the same Key can be stored more than once
                    // for one user.
                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(450);

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserSettingId");

                    b.ToTable("UserSettings",
                        "dbo");
                });

            // Role claims of the identity system. The key lives in a column named RoleClaimId, and
            // each row ties one claim type and value to a role.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>",
                b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleClaimId")
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ClaimType")
                        .HasMaxLength(450);

                    // ClaimType and ClaimValue are both nullable and unindexed. Nothing prevents
                    // the same claim from being stored twice for one role.
                    b.Property<string>("ClaimValue")
                        .HasMaxLength(2000);

                    // RoleId is required. Having no max length, it becomes nvarchar(450), so it
                    // matches the Roles key that it references.
                    b.Property<string>("RoleId")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.ToTable("RoleClaims",
                        "dbo");
                });

            // User claims follow the same shape as role claims, keyed in a column named
            // UserClaimId.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>",
                b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserClaimId")
                        .HasAnnotation("SqlServer:ValueGenerationStrategy",
                            SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ClaimType")
                        .HasMaxLength(450);

                    b.Property<string>("ClaimValue")
                        .HasMaxLength(2000);

                    b.Property<string>("UserId")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("UserClaims",
                        "dbo");
                });

            // External logins. The composite key makes each provider and provider-key pair belong
            // to only one user.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>",
                b =>
                {
                    b.Property<string>("LoginProvider");

                    b.Property<string>("ProviderKey");

                    b.Property<string>("ProviderDisplayName")
                        .HasMaxLength(450);

                    b.Property<string>("UserId")
                        .IsRequired();

                    b.HasKey("LoginProvider",
                        "ProviderKey");

                    b.HasIndex("UserId");

                    b.ToTable("UserLogins",
                        "dbo");
                });

            // The user-to-role join. The composite key allows each membership only once, and the
            // RoleId index serves lookups from the role side.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>",
                b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId",
                        "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles",
                        "dbo");
                });

            // Tokens keyed by user, provider and name, so each user keeps at most one value per
            // provider and name. UserId leads the key, so it needs no separate index.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>",
                b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("LoginProvider");

                    b.Property<string>("Name");

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserId",
                        "LoginProvider",
                        "Name");

                    b.ToTable("UserTokens",
                        "dbo");
                });

            // From here on, Entity is called again for types already declared. Each call returns
            // the existing builder, so these blocks only add relationships and delete rules to the
            // columns above.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler",
                b =>
                {
                    // Deleting an alert deletes its handlers at database level, and Alert exposes
                    // them through its Handlers collection.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Alert",
                        "Alert")
                        .WithMany("Handlers")
                        .HasForeignKey("AlertId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger",
                b =>
                {
                    // Deleting an alert also deletes its triggers, reachable through
                    // Alert.Triggers.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Alert",
                        "Alert")
                        .WithMany("Triggers")
                        .HasForeignKey("AlertId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource",
                b =>
                {
                    // No navigation back from Dialect, so the relationship is only visible from
                    // the datasource side.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Dialect",
                            "Dialect")
                        .WithMany()
                        .HasForeignKey("DialectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe",
                b =>
                {
                    // Deleting a datasource removes its dynamic probes. Static probes have no
                    // datasource and are not affected.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Datasource",
                            "Datasource")
                        .WithMany()
                        .HasForeignKey("DatasourceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter",
                b =>
                {
                    // Deleting an instance deletes its parameters, wherever the parameter table's
                    // default schema places them.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Instance",
                        "Instance")
                        .WithMany()
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue",
                b =>
                {
                    // All four user references are optional with no delete rule set, so the
                    // database does not cascade. Entity Framework nulls the key only on tracked
                    // issues, and deleting a user still referenced by an untracked issue is
                    // refused by the foreign key.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "AssignedToUser")
                        .WithMany()
                        .HasForeignKey("AssignedToUserId");

                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId");

                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "DeletedByUser")
                        .WithMany()
                        .HasForeignKey("DeletedByUserId");

                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "OwnedByUser")
                        .WithMany()
                        .HasForeignKey("OwnedByUserId");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem",
                b =>
                {
                    // Unlike the issue's own user references, this one cascades, so removing a
                    // user deletes the history they created.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User",
                            "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting an issue removes its history rows through the HistoryItems
                    // collection.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue",
                        "Issue")
                        .WithMany("HistoryItems")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult",
                b =>
                {
                    // Deleting an issue removes its links to test results. The results and defects
                    // themselves stay.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue",
                            "Issue")
                        .WithMany("TestResults")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict is needed here: test results already cascade to their defects, so a
                    // cascade from defects into this table would give SQL Server two paths from
                    // TestResult and the schema would be rejected. As it stands, a defect that is
                    // still linked to an issue cannot be deleted.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultDefect", "TestResultDefect")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultDefectId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Also Restrict, for the same two-path reason, so any test result linked to an
                    // issue blocks its own delete and any cascade that reaches it from a run, test
                    // or status.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation",
                b =>
                {
                    // Deleting a method removes its translations through the Translations
                    // collection.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a language removes every method, package and unit translation in
                    // that language, since all three cascade the same way.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package",
                b =>
                {
                    // Deleting a publisher removes its packages and, through the next
                    // relationship, their translations.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Publisher", "Publisher")
                        .WithMany()
                        .HasForeignKey("PublisherId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation",
                b =>
                {
                    // The package side of the translation pattern, exposed through
                    // Package.Translations.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Package", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField",
                b =>
                {
                    // Fields and items of a parameter list are both removed along with the list.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList",
                        "ParameterList")
                        .WithMany("Fields")
                        .HasForeignKey("ParameterListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem",
                b =>
                {
                    // Items are exposed as ParameterList.Items and cascade like the fields.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList",
                        "ParameterList")
                        .WithMany("Items")
                        .HasForeignKey("ParameterListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe",
                b =>
                {
                    // Deleting a test cascades to its probes. Any probe that still has values
                    // blocks that delete, because the value relationship is restricted.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test",
                            "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue",
                b =>
                {
                    // Restrict breaks the second path from Test, which otherwise would reach
                    // ProbeValues both through Probes and through TestResults. A probe that has
                    // recorded values cannot be deleted until those values are gone.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe",
                            "Probe")
                        .WithMany("Values")
                        .HasForeignKey("ProbeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Deleting a probe value status deletes every value that carries it.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.ProbeValueStatus",
                            "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Probe values go when their test result goes, reachable as
                    // TestResult.ProbeValues.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult",
                        "TestResult")
                        .WithMany("ProbeValues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run",
                b =>
                {
                    // Both lookups cascade, so deleting a scope or a type deletes the matching
                    // runs and everything those runs' results own.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.RunScope",
                            "RunScope")
                        .WithMany()
                        .HasForeignKey("RunScopeId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.RunType",
                            "RunType")
                        .WithMany()
                        .HasForeignKey("RunTypeId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Snippet",
                b =>
                {
                    // Deleting a category deletes its snippets, including those placed there by
                    // the default of 1.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.SnippetCategory",
                            "SnippetCategory")
                        .WithMany()
                        .HasForeignKey("SnippetCategoryId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling",
                b =>
                {
                    // Schedulings are removed with their suite and exposed as Suite.Schedulings.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Suite",
                        "Suite")
                        .WithMany("Schedulings")
                        .HasForeignKey("SuiteId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest",
                b =>
                {
                    // The suite side of the join. Each link is removed when either its suite or
                    // its test is deleted.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Suite",
                        "Suite")
                        .WithMany("Tests")
                        .HasForeignKey("SuiteId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The test side of the join, exposed as Test.Suites.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test",
                            "Test")
                        .WithMany("Suites")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test",
                b =>
                {
                    // No navigation from Method back to its tests, yet the cascade still removes
                    // them when the method is deleted.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Method")
                        .WithMany()
                        .HasForeignKey("MethodId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter",
                b =>
                {
                    // Parameters are removed with their test and reachable as Test.Parameters.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test",
                        "Test")
                        .WithMany("Parameters")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult",
                b =>
                {
                    // Deleting a run removes its results, reachable as Run.TestResults.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Run",
                            "Run")
                        .WithMany("TestResults")
                        .HasForeignKey("RunId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a status row deletes every result that carries it, which is blocked
                    // if any of those results is linked to an issue.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultStatus",
                            "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a test deletes its results as well as its probes and rules.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test",
                            "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect",
                b =>
                {
                    // Defects are removed with their test result through TestResult.Defects.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult",
                            "TestResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict because test results cascade to rule results and to defects alike,
                    // so a cascade from rule results into defects would be a second path. A rule
                    // result with attached defects cannot be deleted on its own.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats",
                b =>
                {
                    // Defect stats are removed with their result through TestResult.DefectStats.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult",
                            "TestResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restricted for the same two-path reason as on defects.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue",
                b =>
                {
                    // No delete rule is set on this optional key, so the database does not
                    // cascade. Deleting a test result whose parameter values are not loaded and
                    // cleared is refused by the foreign key.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult",
                        "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule",
                b =>
                {
                    // No navigation back from the probe, and no delete rule, so deleting a probe
                    // that a rule is still bound to fails unless the binding is cleared first.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "BoundToProbe")
                        .WithMany()
                        .HasForeignKey("BoundToProbeId");

                    // Rules are removed with their test and exposed as Test.Rules.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test",
                            "Test")
                        .WithMany("Rules")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult",
                b =>
                {
                    // Rule results are removed with their test result through
                    // TestResult.RuleResults.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult",
                            "TestResult")
                        .WithMany("RuleResults")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict because Test already reaches rule results through its results. A
                    // rule with recorded results cannot be deleted while those results remain.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRule",
                            "TestRule")
                        .WithMany("Results")
                        .HasForeignKey("TestRuleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation",
                b =>
                {
                    // Unit translations follow the same cascade pattern as method and package
                    // translations.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Unit", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a language also deletes unit translations in that language.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>",
                b =>
                {
                    // No navigation names are given, so neither Role nor the claim type exposes
                    // the relationship. Deleting a role still removes its claims.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>",
                b =>
                {
                    // Deleting a user removes that user's claims.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>",
                b =>
                {
                    // Deleting a user removes that user's external logins.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>",
                b =>
                {
                    // Deleting a role removes its memberships but never the users themselves.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a user removes that user's role memberships.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>",
                b =>
                {
                    // Deleting a user removes that user's tokens as well.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
