/*
 * Adds a non-nullable IsEncrypted bit column to InstanceParameters in Up and removes it in Down.
 * BuildTargetModel describes the full model that EF Core treats as current once this step is
 * applied. EF Core finds the class through its attributes, orders it by the migration id among
 * DomainContext's other steps, and runs Up when applying it or Down when rolling it back. The
 * model is declared in two passes over the same entity names: first every entity's columns, keys,
 * indexes and tables, then the foreign keys and their delete rules. Property names in the second
 * pass must therefore match those in the first exactly. Up and Down must stay mirror images,
 * because a rollback runs Down and expects to return to exactly the state Up started from.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this step to DomainContext, so only that context's migrations
    /// and history table include it. The Migration attribute's id is written to the history table
    /// after Up succeeds, and it is also the key EF Core sorts by to place the step. Renaming the
    /// id makes a database that already has the column treat the step as pending and run Up again,
    /// which SQL Server rejects because the column already exists.
    /// </summary>
    [DbContext(typeof(DomainContext))]
    [Migration("20220224234824_Add_InstanceParam_IsEncrypted")]
    public class Add_InstanceParam_IsEncrypted : Migration
    {
        /// <summary>
        /// Applies the schema change. It holds a single operation, so there is nothing whose order
        /// could matter.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable and given a default of false, so SQL Server fills every
            // existing InstanceParameters row with false as the column is added. Without that
            // default, SQL Server refuses to add a NOT NULL column to a table that already holds
            // rows. As a result, every parameter stored before this step reads as not encrypted
            // until code sets the flag. The table is named without a schema, matching the
            // InstanceParameter mapping in the model below, so both resolve to the database user's
            // default schema.
            migrationBuilder.AddColumn<bool>(
                name: "IsEncrypted",
                table: "InstanceParameters",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Reverses Up by dropping the column, which discards every stored flag value. After a
        /// rollback, the rows keep their ValueJson text, but nothing in the table records which of
        /// them were marked as encrypted. Down changes nothing else, so values written while the
        /// flag existed stay in the form they were written.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsEncrypted",
                table: "InstanceParameters");
        }

        /// <summary>
        /// Declares, through the string-keyed entity API, every entity, column, key, index, table
        /// and relationship as they stand after Up. EF Core uses this as the reference model for
        /// this step. It must agree with what DomainContext configures, or the next model
        /// comparison reports differences that do not exist.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // These settings apply to the whole model. Identifiers are capped at 128 characters,
            // as SQL Server allows. Integer keys default to IDENTITY generation, which is why most
            // integer keys below repeat the IdentityColumn annotation.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.1-rtm-30846")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

            // Alert definitions with handlers and triggers hanging off them. IsDeleted and
            // DeletedAt get no behaviour from the model itself. Only a physical delete of the row
            // fires the cascade to handlers and triggers declared in the relationship pass.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert", b =>
                {
                    // ValueGeneratedOnAdd with the IdentityColumn strategy lets SQL Server assign
                    // the key on insert, and EF Core reads it back. New rows must leave the key at
                    // 0. A non-zero value would be sent explicitly, and SQL Server rejects
                    // explicit values for an identity column unless IDENTITY_INSERT is on. The
                    // same holds for every identity key below.
                    b.Property<int>("AlertId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // AlertTemplateId is a plain nullable int. The model declares no relationship
                    // or index for it, so the database does not check that the value points
                    // anywhere.
                    b.Property<int?>("AlertTemplateId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    // IsRequired makes the column NOT NULL, and HasMaxLength(500) makes it
                    // nvarchar(500). A longer string is not cut: SQL Server refuses the insert or
                    // update with a truncation error, and SaveChanges fails. The same pair of
                    // settings means the same thing throughout the model.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("AlertId");

                    b.ToTable("Alerts","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    b.Property<int>("AlertHandlerId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AlertId");

                    // The CLR property holds the configuration as a string, but the column is
                    // named Configuration and uses SQL Server's xml type. SQL Server parses the
                    // text on write, so a string that is not well-formed XML is rejected by the
                    // database. Null is accepted because the property is not required.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("Configuration")
                        .HasColumnType("xml");

                    b.Property<string>("HandlerType")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("AlertHandlerId");

                    // Indexes on foreign key columns such as AlertId back the relationships
                    // declared in the second pass. They let SQL Server find one alert's rows
                    // without scanning the whole table.
                    b.HasIndex("AlertId");

                    b.ToTable("AlertHandlers","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", b =>
                {
                    b.Property<int>("AlertTriggerId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("AlertId");

                    // EventScopes, Events, Status, Suites, Tags and Tests are each one bounded,
                    // optional string rather than a child table. Whatever filter a trigger stores
                    // in them has to fit in 100 or 500 characters.
                    b.Property<string>("EventScopes")
                        .HasMaxLength(100);

                    b.Property<string>("Events")
                        .HasMaxLength(100);

                    b.Property<bool>("IsCustomized");

                    // Script has no length limit and maps to nvarchar(max). It is optional, so a
                    // trigger may carry no script at all.
                    b.Property<string>("Script");

                    b.Property<string>("Status")
                        .HasMaxLength(100);

                    b.Property<string>("Suites")
                        .HasMaxLength(500);

                    b.Property<string>("Tags")
                        .HasMaxLength(500);

                    b.Property<string>("Tests")
                        .HasMaxLength(500);

                    b.HasKey("AlertTriggerId");

                    b.HasIndex("AlertId");

                    b.ToTable("AlertTriggers","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", b =>
                {
                    b.Property<int>("DatasourceId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // The property name ConfigurationXmlString differs from the column name
                    // ConfigurationXml. The column is the xml type, so malformed text is rejected
                    // by SQL Server just as it is for alert handlers.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("ConfigurationXml")
                        .HasColumnType("xml");

                    // ConnectionString (text) and ConnectionStringEncrypted (varbinary(max)) are
                    // independent optional columns. The model does not tie them together, so any
                    // rule about which one is filled lives in the code that writes them.
                    b.Property<string>("ConnectionString")
                        .HasColumnName("ConnectionString");

                    b.Property<byte[]>("ConnectionStringEncrypted");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // DialectId is a required foreign key. Because its relationship cascades,
                    // deleting a Dialect deletes every Datasource that uses it, and from there
                    // every DynamicProbe pointing at those datasources.
                    b.Property<int>("DialectId");

                    // GlobalId is optional and appears on several entities: Datasource, Package,
                    // ParameterList, Probe, ScriptMethod, Snippet, Suite, Test and TestRule. None
                    // of them has a unique index on it, so the database does not prevent
                    // duplicates. On Package it is additionally required.
                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // The CLR property TypeString maps to the column Type. Code uses the property
                    // name, and the SQL uses the column name. Renaming either one without the
                    // other changes the mapping.
                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    b.HasKey("DatasourceId");

                    b.HasIndex("DialectId");

                    b.ToTable("Datasources","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Dialect", b =>
                {
                    b.Property<int>("DialectId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("DialectId");

                    b.ToTable("Dialects","dbo");
                });

            // Rows in Probes_Dynamic are keyed by ProbeId, which has no value generation here, so
            // the caller must supply the key. No relationship links this ProbeId to the Probes
            // table, so the database does not guarantee that a matching Probe exists.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<string>("Column")
                        .HasMaxLength(1000);

                    b.Property<int>("DatasourceId");

                    b.Property<DateTime?>("DeletedAt");

                    // ExtractionString maps to the required Extraction column of up to 100
                    // characters. Column, Filter, Function and IdentityColumn below are optional
                    // strings of up to 1000 characters.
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

                    // Query is required and unbounded. QueryTimeout is a non-nullable int with no
                    // stated unit and no range check, so 0 or a negative number is stored as
                    // given.
                    b.Property<string>("Query")
                        .IsRequired();

                    b.Property<int>("QueryTimeout");

                    b.HasKey("ProbeId");

                    b.HasIndex("DatasourceId");

                    b.ToTable("Probes_Dynamic","dbo");
                });

            // Instance holds display, front-end URL and SMTP settings. InstanceParameter rows
            // attach further named settings to it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Instance", b =>
                {
                    b.Property<int>("InstanceId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("DisplayName")
                        .HasMaxLength(100);

                    b.Property<string>("EmailSenderAddress")
                        .HasMaxLength(200);

                    b.Property<string>("EmailSenderName")
                        .HasMaxLength(200);

                    // FrontendUrl is the only required setting here besides the key, limited to
                    // 100 characters. Every other text setting on Instance may be null.
                    b.Property<string>("FrontendUrl")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("HeaderBgColor")
                        .HasMaxLength(25);

                    b.Property<bool>("SmtpAuthenticate");

                    b.Property<string>("SmtpHost")
                        .HasMaxLength(200);

                    // The SMTP password and user name are stored as byte arrays under the column
                    // names SmtpPassword and SmtpUsername. Each is capped at 500 bytes as
                    // varbinary(500), so a longer array fails on save. The model applies no
                    // conversion, so the bytes are exactly what the writing code produces.
                    b.Property<byte[]>("SmtpPasswordEncrypted")
                        .HasColumnName("SmtpPassword")
                        .HasMaxLength(500);

                    // SmtpPort is an unconstrained int. The model enforces no port range.
                    // SmtpAuthenticate and SmtpSSL are plain bits with no default, so new rows get
                    // whatever the entity holds.
                    b.Property<int>("SmtpPort");

                    b.Property<bool>("SmtpSSL");

                    b.Property<byte[]>("SmtpUsernameEncrypted")
                        .HasColumnName("SmtpUsername")
                        .HasMaxLength(500);

                    b.HasKey("InstanceId");

                    b.ToTable("Instances","dbo");
                });

            // Named, typed settings attached to an Instance, with the value serialized in
            // ValueJson. Unlike every other entity here, it is mapped without the dbo schema. That
            // is why Up and Down also name the table without a schema.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", b =>
                {
                    b.Property<int>("InstanceParameterId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int>("InstanceId");

                    // IsEncrypted has a store default and is ValueGeneratedOnAdd. EF Core
                    // therefore leaves the column out of the INSERT whenever the entity holds the
                    // bool default false, and SQL Server supplies its own default, also false. A
                    // value of true is sent explicitly. Because both defaults agree, the stored
                    // flag always equals what the entity held at insert.
                    b.Property<bool>("IsEncrypted")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false);

                    // Name is required with a limit of 100, but there is no index on it. The model
                    // therefore allows the same Name more than once under one InstanceId.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    // ValueJson is required and unbounded. Even an empty setting must be written
                    // as some text rather than null, or SQL Server refuses the row.
                    b.Property<string>("ValueJson")
                        .IsRequired();

                    b.HasKey("InstanceParameterId");

                    b.HasIndex("InstanceId");

                    b.ToTable("InstanceParameters");
                });

            // Issues use a long identity key, as do IssueHistoryItem, IssueTestResult, TestResult
            // and the result tables hanging off it. This gives a far wider range than the int keys
            // elsewhere.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", b =>
                {
                    b.Property<long>("IssueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // The four user references (assigned, created, deleted and owned) are nullable
                    // strings matching User.Id. Each has its own index. The relationships in the
                    // second pass make all four optional and set no delete rule explicitly.
                    b.Property<string>("AssignedToUserId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("DeletedByUserId");

                    // Description is required and explicitly typed as nvarchar(MAX), so it has no
                    // length limit.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(MAX)");

                    // Identifier is required with a limit of 200 characters. No unique index
                    // exists, so the database does not stop two issues from sharing one.
                    b.Property<string>("Identifier")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("OwnedByUserId");

                    // Priority has a store default of 30 and is ValueGeneratedOnAdd. EF Core omits
                    // it from the INSERT whenever the entity holds the int default 0, so an issue
                    // created with Priority left at 0, or set to 0 on purpose, is stored as 30. A
                    // value such as 10 is sent as given. Later updates send 0 like any other
                    // value.
                    b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(30);

                    // RowVersion is a concurrency token that the database refreshes on every
                    // insert and update. EF Core adds it to the WHERE clause of updates and
                    // deletes. If another writer changed the issue since it was read, no row
                    // matches, and SaveChanges throws DbUpdateConcurrencyException instead of
                    // overwriting that change.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate();

                    // Status is a plain int with no lookup table or foreign key, unlike the
                    // statuses of TestResult and ProbeValue. Valid values are therefore decided
                    // entirely by code.
                    b.Property<int>("Status");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("IssueId");

                    b.HasIndex("AssignedToUserId");

                    b.HasIndex("CreatedByUserId");

                    b.HasIndex("DeletedByUserId");

                    b.HasIndex("OwnedByUserId");

                    b.ToTable("Issues","dbo");
                });

            // Each row records one Action on an issue by a required user, optionally naming the
            // Field affected. Before and after values are split into typed columns (Boolean,
            // DateTime, Numeric, String) plus a Formatted text. All of them are nullable, and the
            // model requires none in particular to be filled.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", b =>
                {
                    b.Property<long>("IssueHistoryItemId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Action")
                        .IsRequired();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId")
                        .IsRequired();

                    b.Property<string>("Field");

                    b.Property<long>("IssueId");

                    // ItemGroup is a non-nullable Guid with no value generation configured, so
                    // code must assign it. Rows sharing a value form one group. The model puts no
                    // index on it, so querying by group scans the table.
                    b.Property<Guid>("ItemGroup");

                    b.Property<bool?>("OldValueBoolean");

                    b.Property<DateTime?>("OldValueDateTime");

                    b.Property<string>("OldValueFormatted");

                    b.Property<decimal?>("OldValueNumeric");

                    b.Property<string>("OldValueString");

                    // RelatedObjectId and RelatedObjectType form a loose pair with no foreign key.
                    // The id may point into whatever table the type string names, and nothing
                    // removes these rows when that object is deleted.
                    b.Property<long?>("RelatedObjectId");

                    b.Property<string>("RelatedObjectType");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("IssueHistoryItemId");

                    b.HasIndex("CreatedByUserId");

                    b.HasIndex("IssueId");

                    b.ToTable("IssueHistoryItems","dbo");
                });

            // Links an issue to a test result and, optionally, to one defect of that result. It
            // has its own identity key rather than a composite one, and no unique index exists.
            // The same issue and result can therefore be linked more than once.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", b =>
                {
                    b.Property<long>("IssueTestResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("IssueId");

                    b.Property<long?>("TestResultDefectId");

                    b.Property<long>("TestResultId");

                    b.HasKey("IssueTestResultId");

                    b.HasIndex("IssueId");

                    b.HasIndex("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.ToTable("IssueTestResults","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Language", b =>
                {
                    b.Property<int>("LanguageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Both Code (up to 8 characters) and Name are optional, and neither is unique.
                    // The translation tables refer to a language only through LanguageId.
                    b.Property<string>("Code")
                        .HasMaxLength(8);

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.HasKey("LanguageId");

                    b.ToTable("Languages","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Method", b =>
                {
                    // Method has a Guid key marked ValueGeneratedOnAdd without an identity
                    // strategy. When code leaves the key unset, EF Core creates the Guid on the
                    // client before the insert, so the database never generates it.
                    b.Property<Guid>("MethodId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Implementation")
                        .IsRequired()
                        .HasMaxLength(500);

                    // Sort is a required int with no default or index. Its meaning depends on the
                    // code that reads methods in order.
                    b.Property<int>("Sort");

                    b.Property<string>("UniqueName")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("MethodId");

                    b.ToTable("Methods","dbo");
                });

            // Holds localized texts for a Method. The key is the pair (EntityKey, LanguageId), so
            // each method has at most one row per language. EntityKey carries the Method's Guid.
            // LanguageId gets its own index because, as the second key column, the key's index
            // cannot serve lookups by language alone.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation", b =>
                {
                    b.Property<Guid>("EntityKey");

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

                    b.HasKey("EntityKey", "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("MethodsTx","dbo");
                });

            // Packages hold a required binary PackageData blob of unbounded size. They also hold a
            // required Version string of up to 25 characters and a required Categories string of
            // up to 250. Nothing in the model makes the GlobalId and Version pair unique.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package", b =>
                {
                    b.Property<int>("PackageId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Categories")
                        .IsRequired()
                        .HasMaxLength(250);

                    b.Property<string>("GlobalId")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<byte[]>("PackageData")
                        .IsRequired();

                    // PublisherId is a required Guid foreign key. Deleting a Publisher cascades to
                    // its packages, and from there to their translations.
                    b.Property<Guid>("PublisherId");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasMaxLength(25);

                    b.HasKey("PackageId");

                    b.HasIndex("PublisherId");

                    b.ToTable("Packages","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation", b =>
                {
                    // EntityKey is an int here because it carries PackageId, whereas
                    // MethodTranslation uses a Guid and UnitTranslation a short to match their
                    // owners' keys.
                    b.Property<int>("EntityKey");

                    b.Property<int>("LanguageId");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    b.Property<string>("HelpUrl")
                        .HasMaxLength(250);

                    b.Property<string>("Icon");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("EntityKey", "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("PackagesTx","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterList", b =>
                {
                    b.Property<int>("ParameterListId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Code is required with a limit of 100 but is not indexed or unique. CreatedAt
                    // is a required DateTime with no default, so code must set it.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ParameterListId");

                    b.ToTable("ParameterLists","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField", b =>
                {
                    b.Property<int>("ParameterListFieldId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // AllowedValues is required, yet it has a store default and is
                    // ValueGeneratedOnAdd. When a new field leaves it null, EF Core omits it from
                    // the INSERT and SQL Server fills the default, which satisfies the NOT NULL
                    // rule. Setting it to null on a later update is not covered by that default
                    // and fails.
                    b.Property<string>("AllowedValues")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue("");

                    // DataType is a free string of up to 100 characters. The model does not
                    // restrict it to any set of names.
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

                    b.ToTable("ParameterListFields","dbo");
                });

            // Each item stores its data as required, unbounded JSON in DataJson, rather than one
            // column per ParameterListField. The model does not check that the JSON matches the
            // list's fields.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem", b =>
                {
                    b.Property<long>("ParameterListItemId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("DataJson")
                        .IsRequired();

                    b.Property<DateTime?>("DeletedAt");

                    // IsActive here has no store default, so unlike Probe.IsActive a false value
                    // is stored as false.
                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<int>("ParameterListId");

                    b.Property<int>("Sort");

                    b.HasKey("ParameterListItemId");

                    b.HasIndex("ParameterListId");

                    b.ToTable("ParameterListItems","dbo");
                });

            // Probes belong to a required Test. DynamicProbe and StaticProbe rows live in their
            // own tables keyed by a ProbeId.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.Property<int>("ProbeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    // IsActive has a store default of true and is ValueGeneratedOnAdd. EF Core
                    // treats false, the bool default, as unset and leaves it out of the INSERT, so
                    // a new probe created with IsActive = false is stored as true. Only a later
                    // update can switch it off, because updates send the value explicitly.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDeleted");

                    // Name is required with a store default. A new probe whose Name is null gets
                    // the default from SQL Server instead of failing the NOT NULL rule. Strings
                    // longer than 100 characters still fail.
                    b.Property<string>("Name")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue("")
                        .HasMaxLength(100);

                    // Number is a required int with no index or uniqueness rule. The database does
                    // not stop two probes of one test from sharing a number.
                    b.Property<int>("Number");

                    b.Property<int>("TestId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("Probes","dbo");
                });

            // Each row holds one value a probe produced within one test result, with timings, an
            // optional exception and the executed query.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", b =>
                {
                    b.Property<long>("ProbeValueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // CacheDuration, ConvertDuration, Duration, OtherDuration and ReadDuration are
                    // nullable doubles, stored as SQL float. The model states no unit and requires
                    // none of them.
                    b.Property<double?>("CacheDuration");

                    b.Property<double?>("ConvertDuration");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<double?>("Duration");

                    b.Property<string>("Exception");

                    b.Property<double?>("OtherDuration");

                    b.Property<int>("ProbeId");

                    b.Property<string>("Query");

                    b.Property<double?>("ReadDuration");

                    // The property StatusId maps to the column ProbeValueStatusId. It is the
                    // foreign key to the ProbeValueStatus lookup, so it must name an existing
                    // status row.
                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

                    b.Property<long>("TestResultId");

                    // The value is kept in typed columns (Boolean, DateTime, Json, Numeric,
                    // String) plus a Formatted text. All of them are nullable, and the model does
                    // not require exactly one to be filled.
                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<string>("ValueJson");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeValueId");

                    b.HasIndex("ProbeId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestResultId");

                    b.ToTable("ProbeValues","dbo");
                });

            // This lookup uses an identity key, so status ids are assigned by SQL Server on
            // insert. The required ProbeValue.StatusId must match one of them.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", b =>
                {
                    b.Property<int>("ProbeValueStatusId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeValueStatusId");

                    b.ToTable("ProbeValueStatus","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Publisher", b =>
                {
                    // Publisher also uses a client-side Guid key, like Method.
                    b.Property<Guid>("PublisherId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("LogoImage")
                        .HasMaxLength(250);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("Url")
                        .HasMaxLength(250);

                    b.HasKey("PublisherId");

                    b.ToTable("Publishers","dbo");
                });

            // The Identity role's string Id is stored in the column RoleId. The foreign keys in
            // RoleClaims and UserRoles still name their column RoleId, so both sides use the same
            // column name.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleId");

                    // ConcurrencyStamp is a concurrency token, so EF Core includes it in the WHERE
                    // clause of updates. A stale stamp makes the update match no row and throw a
                    // concurrency exception.
                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedName")
                        .HasMaxLength(256);

                    // RoleType's store default of 0 equals the int default. Omitting the value at
                    // insert and sending 0 give the same result.
                    b.Property<int>("RoleType")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // The unique index on NormalizedName is filtered to non-null values. SQL
                    // Server rejects two roles with the same normalized name but allows any number
                    // of roles that leave it null. ASP.NET Core Identity looks roles up by this
                    // normalized name.
                    b.HasIndex("NormalizedName")
                        .IsUnique()
                        .HasName("RoleNameIndex")
                        .HasFilter("[NormalizedName] IS NOT NULL");

                    b.ToTable("Roles","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
                    b.Property<long>("RunId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // FinishedAt is nullable while StartedAt is required, so a run row can exist
                    // before any finish time is written.
                    b.Property<DateTime?>("FinishedAt");

                    // RunScopeId has a store default of 0, matching the int default, so an unset
                    // scope and an explicit 0 both insert 0. Because the relationship to RunScope
                    // is required, such an insert only succeeds if a RunScopes row with id 0
                    // exists. HasColumnName here repeats the property's own name.
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

                    // RunScopeIdentifier is a nullable int with no foreign key or index. The
                    // database does not check what it refers to.
                    b.Property<int?>("RunScopeIdentifier");

                    b.Property<int>("RunTypeId");

                    b.Property<DateTime>("StartedAt");

                    b.HasKey("RunId");

                    b.HasIndex("RunScopeId");

                    b.HasIndex("RunTypeId");

                    b.ToTable("Runs","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunScope", b =>
                {
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("RunScopeId");

                    b.ToTable("RunScopes","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunType", b =>
                {
                    b.Property<int>("RunTypeId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("RunTypeId");

                    b.ToTable("RunTypes","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ScriptMethod", b =>
                {
                    b.Property<int>("ScriptMethodId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Body is required and unbounded. Imports is optional and also unbounded.
                    b.Property<string>("Body")
                        .IsRequired();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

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

                    b.ToTable("ScriptMethods","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Snippet", b =>
                {
                    b.Property<int>("SnippetId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Unlike ScriptMethod.Body, Snippet's Body and Description are optional and
                    // unbounded. Code is required with a limit of 100 and is not unique.
                    b.Property<string>("Body");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description");

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SnippetId");

                    b.ToTable("Snippets","dbo");
                });

            // Rows in Probes_Static are keyed by a caller-supplied ProbeId with no value
            // generation. No relationship or index ties them to Probes, so the database does not
            // keep the two tables in step.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.StaticProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<bool>("IsDeleted");

                    // The static value uses the same typed nullable columns as ProbeValue, but
                    // without the Json and Formatted variants.
                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeId");

                    b.ToTable("Probes_Static","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Suite", b =>
                {
                    b.Property<int>("SuiteId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Suite has no IsDeleted or DeletedAt, unlike Test. Only a physical delete
                    // removes a suite, and it cascades to its schedulings and SuiteTests rows.
                    b.Property<string>("ControlScript");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SuiteId");

                    b.ToTable("Suites","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", b =>
                {
                    b.Property<int>("SuiteSchedulingId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // CronExpression is optional and capped at 500 characters. The model does not
                    // parse it, so an invalid expression is stored as given.
                    b.Property<string>("CronExpression")
                        .HasMaxLength(500);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<int>("SuiteId");

                    // Both an IANA and a Windows time zone id can be stored, each up to 50
                    // characters. Both are optional, and the model does not require them to agree
                    // or either to be set.
                    b.Property<string>("TimeZoneIanaId")
                        .HasMaxLength(50);

                    b.Property<string>("TimeZoneWindowsId")
                        .HasMaxLength(50);

                    b.HasKey("SuiteSchedulingId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteSchedulings","dbo");
                });

            // Many-to-many join between suites and tests keyed on (TestId, SuiteId), so a test can
            // appear in a given suite only once. The key's index serves lookups by TestId, and the
            // separate SuiteId index serves lookups from the suite side.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
                    b.Property<int>("TestId");

                    b.Property<int>("SuiteId");

                    b.HasKey("TestId", "SuiteId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteTests","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test", b =>
                {
                    b.Property<int>("TestId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ControlScript");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // DocumentationUrl is required, so every test needs some text here of up to
                    // 500 characters. Null is refused by SQL Server.
                    b.Property<string>("DocumentationUrl")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("GlobalId")
                        .HasMaxLength(100);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    // IsTemplate's store default of false equals the bool default. An omitted
                    // value and an explicit false both store false.
                    b.Property<bool>("IsTemplate")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(false);

                    // IssueProcessingString maps to the IssueProcessing column, whose store
                    // default is DISABLED. Because of ValueGeneratedOnAdd, a new test whose
                    // property is null is inserted with that default instead of failing the NOT
                    // NULL rule. Any other string of up to 100 characters is sent as given.
                    b.Property<string>("IssueProcessingString")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnName("IssueProcessing")
                        .HasDefaultValue("DISABLED")
                        .HasMaxLength(100);

                    // MethodId is a required Guid foreign key. Deleting a Method cascades to every
                    // test built on it, and from each test to its probes, parameters, rules, suite
                    // links and results.
                    b.Property<Guid>("MethodId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Status and Tags are optional, unbounded strings. Unlike TestResult, the
                    // test's status has no lookup table.
                    b.Property<string>("Status");

                    b.Property<string>("Tags");

                    b.HasKey("TestId");

                    b.HasIndex("MethodId");

                    b.ToTable("Tests","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.Property<int>("ParameterId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // MethodParameterId is a required Guid with no foreign key or index in this
                    // model. The database does not check that it names anything.
                    b.Property<Guid>("MethodParameterId");

                    b.Property<int>("TestId");

                    // decimal(18, 6) allows 18 digits, 6 of them after the point, leaving 12
                    // before it. For example, 123.4567891 is stored rounded to 123.456789, and a
                    // value of 10^12 or more is rejected by SQL Server.
                    b.Property<decimal?>("ValueNumeric")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<string>("ValueString");

                    b.HasKey("ParameterId");

                    b.HasIndex("TestId");

                    b.ToTable("Parameters","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", b =>
                {
                    b.Property<long>("TestResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Comment");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Exception");

                    // ExecutionSequence is a required int with no index or uniqueness rule. Two
                    // results in one run may share a value.
                    b.Property<int>("ExecutionSequence");

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    // MessageId is a nullable int with no foreign key. Message beside it is
                    // optional and capped at 1000 characters.
                    b.Property<int?>("MessageId");

                    // The property PayloadXmlString maps to the PayloadXml column of type xml. SQL
                    // Server rejects text that is not well-formed XML, while null is allowed.
                    b.Property<string>("PayloadXmlString")
                        .HasColumnName("PayloadXml")
                        .HasColumnType("xml");

                    b.Property<long>("RunId");

                    // The property StatusId maps to the column TestResultStatusId, a required
                    // foreign key to the TestResultStatus lookup.
                    b.Property<int>("StatusId")
                        .HasColumnName("TestResultStatusId");

                    b.Property<int>("TestId");

                    b.HasKey("TestResultId");

                    b.HasIndex("RunId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestId");

                    b.ToTable("TestResults","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("Code");

                    b.Property<string>("DetailsJson");

                    // Key is optional and capped at 2000 characters, with no index. Code and
                    // ProbeValueId beside it are plain nullable columns.
                    b.Property<string>("Key")
                        .HasMaxLength(2000);

                    // LocationString maps to the required Location column of up to 4000
                    // characters. It is the only required text on a defect.
                    b.Property<string>("LocationString")
                        .IsRequired()
                        .HasColumnName("Location")
                        .HasMaxLength(4000);

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<string>("PayloadJson");

                    // ProbeValueId is nullable and has neither foreign key nor index. A defect can
                    // name a probe value that no longer exists.
                    b.Property<long?>("ProbeValueId");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.HasKey("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefects","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.Property<long>("TestResultDefectStatsId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<int?>("Code");

                    b.Property<long?>("ProbeValueId");

                    // Stored and Total are two required ints. The model does not relate them, so
                    // any rule between them is kept by the writing code.
                    b.Property<int>("Stored");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.Property<int>("Total");

                    b.HasKey("TestResultDefectStatsId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefectStats","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.Property<long>("TestResultParameterValueId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // TestResultId is nullable here, unlike on the other result children, so a
                    // parameter value row may exist without a test result. The relationship set
                    // later is optional.
                    b.Property<long?>("TestResultId");

                    // ValueInteger is a nullable long, separate from ValueNumeric. Integers and
                    // decimals are kept in different columns.
                    b.Property<long?>("ValueInteger");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("TestResultParameterValueId");

                    b.HasIndex("TestResultId");

                    b.ToTable("TestResultParameterValues","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultStatus", b =>
                {
                    b.Property<int>("TestResultStatusId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("TestResultStatusId");

                    b.ToTable("TestResultStatus","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", b =>
                {
                    b.Property<int>("TestRuleId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // BoundToProbeId optionally binds a rule to one probe through an optional
                    // relationship. TestId is the rule's required owner.
                    b.Property<int?>("BoundToProbeId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    // FaultTolerance is a required decimal(18, 6), so it holds up to 12 digits
                    // before the point and 6 after. FaultToleranceType is a required int with no
                    // lookup table.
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

                    // The rule's PreExecuteScript, Script and PostExecuteScript are optional,
                    // unbounded strings. A rule may carry none of them.
                    b.Property<string>("PostExecuteScript");

                    b.Property<string>("PreExecuteScript");

                    b.Property<string>("Script");

                    b.Property<int>("TestId");

                    b.HasKey("TestRuleId");

                    b.HasIndex("BoundToProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("TestRules","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.Property<long>("TestRuleResultId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // Processed, Succeeded and Failures are required longs, and Successrate is a
                    // decimal(18, 6). The model neither computes nor checks Successrate against
                    // the counts.
                    b.Property<DateTime>("CreatedAt");

                    b.Property<long>("Failures");

                    // The result row has its own FaultTolerance and FaultToleranceType columns.
                    // These keep their stored values when the TestRule row is later edited.
                    b.Property<decimal>("FaultTolerance")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<int>("FaultToleranceType");

                    b.Property<long>("Processed");

                    b.Property<int>("Status");

                    b.Property<long>("Succeeded");

                    b.Property<decimal>("Successrate")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<long>("TestResultId");

                    b.Property<int>("TestRuleId");

                    b.HasKey("TestRuleResultId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleId");

                    b.ToTable("TestRuleResults","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Unit", b =>
                {
                    // UnitId is a short, so the identity column is smallint, with at most 32,767
                    // positive ids. UnitTranslation's EntityKey is a short to match.
                    b.Property<short>("UnitId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("GroupCode")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<int>("Sort");

                    b.HasKey("UnitId");

                    b.ToTable("Units","dbo");
                });

            // Composite key (EntityKey, LanguageId): one singular and plural name pair per unit
            // per language.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation", b =>
                {
                    b.Property<short>("EntityKey");

                    b.Property<int>("LanguageId");

                    b.Property<string>("NamePlural")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("NameSingular")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("EntityKey", "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("UnitsTx","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.User", b =>
                {
                    // The Identity user's string Id is stored in the column UserId. Every user
                    // foreign key in the model is a string column matching it.
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserId");

                    // AccessFailedCount, LockoutEnabled, LockoutEnd, EmailConfirmed,
                    // PhoneNumberConfirmed, SecurityStamp and TwoFactorEnabled are the columns
                    // ASP.NET Core Identity reads and writes for sign-in and lockout.
                    b.Property<int>("AccessFailedCount");

                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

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

                    // IsEnabled has a store default of true and is ValueGeneratedOnAdd. A new user
                    // created with IsEnabled = false has the value omitted from the INSERT and is
                    // stored as enabled. Only a later update can disable the user.
                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<string>("Lastname")
                        .HasMaxLength(200);

                    b.Property<bool>("LockoutEnabled");

                    b.Property<DateTimeOffset?>("LockoutEnd");

                    b.Property<string>("NormalizedEmail")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedUserName")
                        .HasMaxLength(256);

                    // PasswordHash is capped at 100 characters. A longer hash string fails on save
                    // with a truncation error.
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

                    // The EmailIndex on NormalizedEmail is not unique. The database allows two
                    // users with the same normalized email.
                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    // The unique UserNameIndex is filtered to non-null values. Two users cannot
                    // share a normalized user name, but any number may leave it null.
                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting", b =>
                {
                    b.Property<int>("UserSettingId")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200);

                    // UserId is a required string of up to 450 characters, but there is no
                    // relationship or index to Users. Deleting a user leaves their settings in
                    // place.
                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(450);

                    // Key is required and Value optional, and no unique index covers UserId and
                    // Key together. The database allows the same setting key twice for one user.
                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserSettingId");

                    b.ToTable("UserSettings","dbo");
                });

            // Identity's generic role claim entity is mapped to dbo.RoleClaims, with its int
            // identity key stored in the column RoleClaimId.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleClaimId")
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    // ClaimType is capped at 450 characters and ClaimValue at 2000, both optional.
                    // RoleId is required and indexed for loading one role's claims.
                    b.Property<string>("ClaimType")
                        .HasMaxLength(450);

                    b.Property<string>("ClaimValue")
                        .HasMaxLength(2000);

                    b.Property<string>("RoleId")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.ToTable("RoleClaims","dbo");
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
                {
                    // User claims mirror role claims, with the key in the column UserClaimId and a
                    // required, indexed UserId.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserClaimId")
                        .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

                    b.Property<string>("ClaimType")
                        .HasMaxLength(450);

                    b.Property<string>("ClaimValue")
                        .HasMaxLength(2000);

                    b.Property<string>("UserId")
                        .IsRequired();

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("UserClaims","dbo");
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
                {
                    // The key is the pair (LoginProvider, ProviderKey), so one external login maps
                    // to exactly one user. UserId is indexed for listing a user's logins.
                    b.Property<string>("LoginProvider");

                    b.Property<string>("ProviderKey");

                    b.Property<string>("ProviderDisplayName")
                        .HasMaxLength(450);

                    b.Property<string>("UserId")
                        .IsRequired();

                    b.HasKey("LoginProvider", "ProviderKey");

                    b.HasIndex("UserId");

                    b.ToTable("UserLogins","dbo");
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    // The key is (UserId, RoleId), so a user holds each role at most once. RoleId
                    // has its own index for finding a role's users.
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles","dbo");
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    // The three-column key (UserId, LoginProvider, Name) allows one token value
                    // per user, provider and token name.
                    b.Property<string>("UserId");

                    b.Property<string>("LoginProvider");

                    b.Property<string>("Name");

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserId", "LoginProvider", "Name");

                    b.ToTable("UserTokens","dbo");
                });

            // The second pass reopens the same entities by name and only adds relationships. Each
            // HasOne names the principal entity, its navigation and the foreign key property
            // declared in the first pass. Cascade deletes the dependents with the principal.
            // Restrict blocks deleting a principal that still has dependents.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Alert", "Alert")
                        .WithMany("Handlers")
                        .HasForeignKey("AlertId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Alert", "Alert")
                        .WithMany("Triggers")
                        .HasForeignKey("AlertId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", b =>
                {
                    // Dialect to Datasource cascades, and Datasource to DynamicProbe cascades.
                    // Removing one dialect can therefore remove probe definitions two levels away.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Dialect", "Dialect")
                        .WithMany()
                        .HasForeignKey("DialectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Datasource", "Datasource")
                        .WithMany()
                        .HasForeignKey("DatasourceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting an Instance deletes all its InstanceParameters, including those marked as
            // encrypted. Instance has no navigation to its parameters.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Instance", "Instance")
                        .WithMany()
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // These four relationships are optional, since the foreign keys are nullable, and give
            // no OnDelete. An issue may have no assigned, creating, deleting or owning user.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", b =>
                {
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

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", b =>
                {
                    // Both relationships cascade. Deleting an issue removes its history items, and
                    // deleting a user removes every history item that user created across all
                    // issues.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue")
                        .WithMany("HistoryItems")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting an issue deletes its links. Deleting a TestResult or TestResultDefect that
            // an issue still links to is refused until those links are removed. This is the
            // Restrict rule on both.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue")
                        .WithMany("TestResults")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultDefect", "TestResultDefect")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultDefectId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Language cascades to the translations of methods, packages and units.
                    // Deleting a language removes all its texts in those three tables.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Publisher", "Publisher")
                        .WithMany()
                        .HasForeignKey("PublisherId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Package", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField", b =>
                {
                    // ParameterList cascades to both its Fields and its Items. Deleting a list
                    // removes every field definition and row with it.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList", "ParameterList")
                        .WithMany("Fields")
                        .HasForeignKey("ParameterListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList", "ParameterList")
                        .WithMany("Items")
                        .HasForeignKey("ParameterListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    // A Test's probes are deleted with the test. Because ProbeValue's relationship
                    // to Probe is Restrict, this fails while any of those probes still has values.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", b =>
                {
                    // Restrict on Probe means a probe with recorded values cannot be deleted.
                    // Deleting the owning TestResult or ProbeValueStatus cascades to the values
                    // instead.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "Probe")
                        .WithMany("Values")
                        .HasForeignKey("ProbeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ProbeValues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
                    // Both lookups cascade. Deleting a RunScope or RunType deletes every run that
                    // uses it, and with them their test results and everything those cascade to.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.RunScope", "RunScope")
                        .WithMany()
                        .HasForeignKey("RunScopeId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.RunType", "RunType")
                        .WithMany()
                        .HasForeignKey("RunTypeId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Suite", "Suite")
                        .WithMany("Schedulings")
                        .HasForeignKey("SuiteId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
                    // Deleting either a Suite or a Test removes the join rows connecting them. The
                    // other side is left in place.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Suite", "Suite")
                        .WithMany("Tests")
                        .HasForeignKey("SuiteId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany("Suites")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Method")
                        .WithMany()
                        .HasForeignKey("MethodId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany("Parameters")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", b =>
                {
                    // Deleting a Run cascades to its TestResults, and each of those cascades to
                    // its ProbeValues, Defects, DefectStats and RuleResults. If any of those test
                    // results is still linked by an IssueTestResult, the Restrict rule there stops
                    // the whole delete.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Run", "Run")
                        .WithMany("TestResults")
                        .HasForeignKey("RunId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultStatus", "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A defect's link to a TestRuleResult is Restrict, so a rule result with
                    // defects cannot be deleted directly. The defect's TestResult link cascades.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // DefectStats follow the same pattern as defects: cascade from TestResult,
                    // Restrict from TestRuleResult.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    // This relationship is optional and sets no delete rule, which matches the
                    // nullable TestResultId.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", b =>
                {
                    // The probe binding is optional and sets no delete rule. The owning Test
                    // relationship below cascades, so deleting a test removes its rules.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "BoundToProbe")
                        .WithMany()
                        .HasForeignKey("BoundToProbeId");

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany("Rules")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("RuleResults")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict here means a TestRule that already has results cannot be deleted
                    // until those results are gone. A TestResult deletion removes rule results
                    // through the cascade above.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRule", "TestRule")
                        .WithMany("Results")
                        .HasForeignKey("TestRuleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Unit", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    // Identity's claim, login, role and token entities relate to Role and User
                    // without navigation properties. Only the foreign key and the cascade are
                    // declared.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    // Deleting a role or a user removes the matching UserRoles rows, so role
                    // membership never outlives either side.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    // User tokens, like user claims and logins, are deleted together with their
                    // user.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
