/*
 * Moves the domain database one schema step forward and back, and records the data model as it
 * stands after that step. Up first adds a nullable DetailsJson column to TestResultDefects, then
 * creates TestResultDefectStats with its keys and indexes, and only then hands the migration
 * builder to the script runner under this migration's id. Down runs the same steps in mirror
 * order: script undo, table drop, column drop. BuildTargetModel does not touch the database; it
 * rebuilds, as code, the whole entity model that EF Core compares against when the next migration
 * is scaffolded. MIGRATION_ID is the single value shared by the attribute and both script calls.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using VELVERO.BrameLia.Common.EntityFramework.Migrations;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to DomainContext, and the Migration attribute
    /// registers it under MIGRATION_ID; EF Core applies migrations in ordinal order of these ids,
    /// so the leading timestamp digits decide where this step falls relative to the others.
    /// </summary>
    [DbContext(typeof(DomainContext))]
    [Migration(MIGRATION_ID)]
    public class ChangeDefectHandling : MigrationBase
    {
        /// <summary>
        /// The migration ID.
        /// </summary>
        private const string MIGRATION_ID = "20190521135300_ChangeDefectHandling";

        /// <summary>
        /// Applies the step; the order matters because the script call at the end runs against a
        /// database that already has the new column, the new table and both of its indexes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // The column name comes from nameof on the TestResultDefect property, so renaming that
            // property renames the column this migration adds and drops, while databases that
            // already ran it keep the old name.
            migrationBuilder.AddColumn<string>(
                name: nameof(TestResultDefect.DetailsJson),
                table: "TestResultDefects",
                schema: "dbo",
                nullable: true);

            // Every column except the identity key, Stored, TestResultId and Total is nullable; a
            // stats row therefore always belongs to exactly one test result but may have no rule
            // result, no code and no probe value.
            migrationBuilder.CreateTable(
                name: "TestResultDefectStats",
                schema: "dbo",
                columns: table => new
                {
                    TestResultDefectStatsId = table.Column<long>(nullable: false).Annotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn),
                    Code = table.Column<int>(nullable: true),
                    ProbeValueId = table.Column<long>(nullable: true),
                    Stored = table.Column<int>(nullable: false),
                    TestResultId = table.Column<long>(nullable: false),
                    TestRuleResultId = table.Column<long>(nullable: true),
                    Total = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The identity strategy on TestResultDefectStatsId means SQL Server assigns
                    // the key on insert, so inserts must leave it out and read it back afterwards.
                    table.PrimaryKey("PK_TestResultDefectStats", x => x.TestResultDefectStatsId);
                    // Cascade on TestResultId: deleting a row in TestResults also deletes every
                    // stats row that points at it, so the counts never outlive their test result.
                    table.ForeignKey(
                        name: "FK_TestResultDefectStats_TestResults_TestResultId",
                        column: x => x.TestResultId,
                        principalSchema: "dbo",
                        principalTable: "TestResults",
                        principalColumn: "TestResultId",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict on TestRuleResultId: a TestRuleResults row cannot be deleted while
                    // any stats row still references it; rows whose TestRuleResultId is null are
                    // not held by this constraint at all.
                    table.ForeignKey(
                        name: "FK_TestResultDefectStats_TestRuleResults_TestRuleResultId",
                        column: x => x.TestRuleResultId,
                        principalSchema: "dbo",
                        principalTable: "TestRuleResults",
                        principalColumn: "TestRuleResultId",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQL Server does not index foreign key columns by itself, so this index is what keeps
            // lookups and cascade deletes by TestResultId from scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_TestResultDefectStats_TestResultId",
                schema: "dbo",
                table: "TestResultDefectStats",
                column: nameof(TestResultDefectStats.TestResultId));

            // Same reason for TestRuleResultId; the Restrict check on delete of a rule result
            // probes this index. ProbeValueId gets neither an index nor a foreign key here, so the
            // database does not check its values.
            migrationBuilder.CreateIndex(
                name: "IX_TestResultDefectStats_TestRuleResultId",
                schema: "dbo",
                table: "TestResultDefectStats",
                column: nameof(TestResultDefectStats.TestRuleResultId));

            // Up returns void, so the asynchronous script call is blocked on with Wait; a failure
            // inside it surfaces here as an AggregateException and stops the migration after the
            // schema changes above have already been issued to the builder.
            SqlScriptMigrator.ExecuteSqlScriptAsync(migrationBuilder, MIGRATION_ID, "BuildTestResultDefectStats").Wait();
        }

        /// <summary>
        /// Reverts Up in reverse order, so the script undo runs while the stats table and the
        /// DetailsJson column still exist.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Uses the same MIGRATION_ID and script name as Up, so both calls address the same
            // script pair; changing one without the other breaks the undo.
            SqlScriptMigrator.UndoSqlScriptAsync(migrationBuilder, MIGRATION_ID, "BuildTestResultDefectStats").Wait();

            // Dropping the table also removes its primary key, both foreign keys and both indexes,
            // so they need no separate drop calls.
            migrationBuilder.DropTable(
                name: "TestResultDefectStats",
                schema: "dbo");

            // Any data written into DetailsJson is lost when this column is dropped; rolling back
            // and reapplying leaves it null for every existing defect.
            migrationBuilder.DropColumn(
                name: nameof(TestResultDefect.DetailsJson),
                table: "TestResultDefects",
                schema: "dbo");
        }

        /// <summary>
        /// Declares the full model as of this migration using string entity names instead of CLR
        /// types, so it keeps describing this point in time even if the domain classes later change
        /// shape.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // ProductVersion records the EF Core tooling that produced the model; the second
            // annotation makes identity the default key generation for every integer key marked
            // ValueGeneratedOnAdd below.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

            // Name and Description are required with limits of 100 and 500 characters; an insert
            // with a null in either is rejected by the database, and longer text fails with a
            // truncation error.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert", b =>
                {
                    // ValueGeneratedOnAdd with the identity default means AlertId is produced by
                    // SQL Server and must be zero on a new entity.
                    b.Property<int>("AlertId")
                        .ValueGeneratedOnAdd();

                    // AlertTemplateId is a plain nullable int in this model; no relationship is
                    // configured for it, so the database does not check its value.
                    b.Property<int?>("AlertTemplateId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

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

            // Handlers belong to an alert through AlertId; the relationship further down cascades,
            // so deleting an alert removes its handlers.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    b.Property<int>("AlertHandlerId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AlertId");

                    // The property name and column name differ: ConfigurationXmlString is stored
                    // in a column named Configuration of SQL Server type xml, so the text must be
                    // well-formed XML or the insert fails.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("Configuration")
                        .HasColumnType("xml");

                    b.Property<string>("HandlerType")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("AlertHandlerId");

                    b.HasIndex("AlertId");

                    b.ToTable("AlertHandlers","dbo");
                });

            // Events, EventScopes and Status are capped at 100 characters and Suites, Tags and
            // Tests at 500; Script has no limit and maps to nvarchar(max).
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", b =>
                {
                    b.Property<int>("AlertTriggerId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AlertId");

                    b.Property<string>("EventScopes")
                        .HasMaxLength(100);

                    b.Property<string>("Events")
                        .HasMaxLength(100);

                    b.Property<bool>("IsCustomized");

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

            // Datasource keeps both a ConnectionString column and a ConnectionStringEncrypted byte
            // column; the model does not tie them together, so which one is filled is up to the
            // code that writes them.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", b =>
                {
                    b.Property<int>("DatasourceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("ConfigurationXml")
                        .HasColumnType("xml");

                    // HasColumnName repeats the property name here, so property and column are
                    // both ConnectionString.
                    b.Property<string>("ConnectionString")
                        .HasColumnName("ConnectionString");

                    b.Property<byte[]>("ConnectionStringEncrypted");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<int>("DialectId");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // TypeString is stored in a column named Type; queries written in SQL must use
                    // Type, while LINQ uses TypeString.
                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    b.HasKey("DatasourceId");

                    b.HasIndex("DialectId");

                    b.ToTable("Datasources","dbo");
                });

            // Dialects is a lookup table; the Datasource relationship below cascades from it, so
            // deleting a dialect deletes every datasource that uses it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Dialect", b =>
                {
                    b.Property<int>("DialectId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("DialectId");

                    b.ToTable("Dialects","dbo");
                });

            // ProbeId has no ValueGeneratedOnAdd, so the database does not generate this key and
            // the caller must supply it on insert.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<string>("Column")
                        .HasMaxLength(1000);

                    b.Property<int>("DatasourceId");

                    b.Property<DateTime?>("DeletedAt");

                    // ExtractionString maps to a required column named Extraction of at most 100
                    // characters.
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

                    // Query is required and unbounded; QueryTimeout is a non-nullable int, so a
                    // row without an explicit value stores zero.
                    b.Property<string>("Query")
                        .IsRequired();

                    b.Property<int>("QueryTimeout");

                    b.HasKey("ProbeId");

                    b.HasIndex("DatasourceId");

                    b.ToTable("Probes_Dynamic","dbo");
                });

            // The SMTP password and user name are byte arrays stored under the columns
            // SmtpPassword and SmtpUsername, each limited to 500 bytes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Instance", b =>
                {
                    b.Property<int>("InstanceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DisplayName")
                        .HasMaxLength(100);

                    b.Property<string>("EmailSenderAddress")
                        .HasMaxLength(200);

                    b.Property<string>("EmailSenderName")
                        .HasMaxLength(200);

                    b.Property<bool>("SmtpAuthenticate");

                    b.Property<string>("SmtpHost")
                        .HasMaxLength(200);

                    b.Property<byte[]>("SmtpPasswordEncrypted")
                        .HasColumnName("SmtpPassword")
                        .HasMaxLength(500);

                    b.Property<int>("SmtpPort");

                    b.Property<bool>("SmtpSSL");

                    b.Property<byte[]>("SmtpUsernameEncrypted")
                        .HasColumnName("SmtpUsername")
                        .HasMaxLength(500);

                    b.HasKey("InstanceId");

                    b.ToTable("Instances","dbo");
                });

            // ToTable gives no schema for InstanceParameters, unlike the other tables, so this
            // table is placed in the context's default schema.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", b =>
                {
                    b.Property<int>("InstanceParameterId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("InstanceId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    // ValueJson is required but unbounded, so any JSON text fits; Name and Type
                    // are capped at 100 characters.
                    b.Property<string>("ValueJson")
                        .IsRequired();

                    b.HasKey("InstanceParameterId");

                    b.HasIndex("InstanceId");

                    b.ToTable("InstanceParameters");
                });

            // Code is limited to 8 characters and is not unique in this model, so two languages
            // may share a code.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Language", b =>
                {
                    b.Property<int>("LanguageId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code")
                        .HasMaxLength(8);

                    b.Property<string>("Name")
                        .HasMaxLength(100);

                    b.HasKey("LanguageId");

                    b.ToTable("Languages","dbo");
                });

            // MethodId is a Guid marked ValueGeneratedOnAdd; for a Guid key EF Core creates the
            // value on the client before insert rather than asking SQL Server for it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Method", b =>
                {
                    b.Property<Guid>("MethodId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Implementation")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<int>("Sort");

                    b.Property<string>("UniqueName")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("MethodId");

                    b.ToTable("Methods","dbo");
                });

            // The composite key of EntityKey and LanguageId allows one translation row per method
            // and language; a second row with the same pair violates the primary key.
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

                    // Key column order is EntityKey first, so the primary key index already serves
                    // lookups by method; LanguageId gets its own index below.
                    b.HasKey("EntityKey", "LanguageId");

                    b.HasIndex("LanguageId");

                    b.ToTable("MethodsTx","dbo");
                });

            // Code is required and limited to 100 characters but carries no unique index here, so
            // uniqueness of codes is not enforced by the database.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterList", b =>
                {
                    b.Property<int>("ParameterListId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(500);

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
                        .ValueGeneratedOnAdd();

                    // AllowedValues is required with a database default of the empty string;
                    // because the CLR default of string is null, an insert that leaves it null
                    // sends nothing and the column receives "" instead of failing.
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

                    b.ToTable("ParameterListFields","dbo");
                });

            // ParameterListItemId is a long identity, unlike the int keys of its list and fields;
            // DataJson is required and unbounded.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem", b =>
                {
                    b.Property<long>("ParameterListItemId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DataJson")
                        .IsRequired();

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<int>("ParameterListId");

                    b.Property<int>("Sort");

                    b.HasKey("ParameterListItemId");

                    b.HasIndex("ParameterListId");

                    b.ToTable("ParameterListItems","dbo");
                });

            // Probes belong to a test through TestId; the relationship below cascades, so deleting
            // a test deletes its probes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.Property<int>("ProbeId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // IsActive is generated on add with default true; EF Core leaves out a value
                    // equal to the CLR default on insert, so a new probe set to false is stored as
                    // true unless it is changed and saved again.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDeleted");

                    // Name is required with default ""; a null name on insert is not sent, so the
                    // row gets the empty string, as with AllowedValues above.
                    b.Property<string>("Name")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100)
                        .HasDefaultValue("");

                    b.Property<int>("Number");

                    b.Property<int>("TestId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("Probes","dbo");
                });

            // The duration columns are nullable doubles, so an unmeasured phase stays null instead
            // of zero.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", b =>
                {
                    b.Property<long>("ProbeValueId")
                        .ValueGeneratedOnAdd();

                    b.Property<double?>("CacheDuration");

                    b.Property<double?>("ConvertDuration");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<double?>("Duration");

                    b.Property<string>("Exception");

                    b.Property<double?>("OtherDuration");

                    b.Property<int>("ProbeId");

                    b.Property<string>("Query");

                    b.Property<double?>("ReadDuration");

                    // StatusId is stored in the column ProbeValueStatusId and points at
                    // ProbeValueStatus; code reads StatusId, SQL reads ProbeValueStatusId.
                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

                    b.Property<long>("TestResultId");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<string>("ValueJson");

                    // ValueNumeric has no column type set, so the provider's default decimal
                    // mapping applies, unlike the fixed decimal(18, 6) on TestParameter.
                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeValueId");

                    b.HasIndex("ProbeId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestResultId");

                    b.ToTable("ProbeValues","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", b =>
                {
                    b.Property<int>("ProbeValueStatusId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeValueStatusId");

                    b.ToTable("ProbeValueStatus","dbo");
                });

            // Quota keeps a required Signature of at most 500 bytes next to Balance; the model
            // stores both but does not relate them.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Quota", b =>
                {
                    b.Property<int>("QuotaId")
                        .ValueGeneratedOnAdd();

                    b.Property<decimal>("Balance");

                    b.Property<int>("InstanceId");

                    b.Property<byte[]>("Signature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    // UnitId is a short to match the short key of Units; a wider type here would
                    // not form a valid foreign key to that table.
                    b.Property<short>("UnitId");

                    b.HasKey("QuotaId");

                    b.HasIndex("InstanceId");

                    b.HasIndex("UnitId");

                    b.ToTable("Quotas","dbo");
                });

            // QuotaTransaction is the root of a table-per-hierarchy mapping: it and both derived
            // types further down share QuotaTransactions, and QuotaTransactionType tells them
            // apart.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransaction", b =>
                {
                    b.Property<long>("QuotaTransactionId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comments")
                        .HasMaxLength(1000);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<decimal>("Quantity");

                    b.Property<int>("QuotaId");

                    b.Property<string>("QuotaTransactionType")
                        .IsRequired();

                    b.Property<byte[]>("Signature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<decimal>("TotalValue");

                    // Type is an int column separate from the string discriminator; the two are
                    // independent in this model.
                    b.Property<int>("Type");

                    b.Property<decimal>("UnitValue");

                    b.HasKey("QuotaTransactionId");

                    b.HasIndex("QuotaId");

                    b.ToTable("QuotaTransactions","dbo");

                    // Rows of the base type itself carry the discriminator value QuotaTransaction;
                    // EF Core uses this value to pick the CLR type when it materializes a row.
                    b.HasDiscriminator<string>("QuotaTransactionType").HasValue("QuotaTransaction");
                });

            // Id is stored in the column RoleId, so raw SQL and the claim and role tables use
            // RoleId.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleId");

                    // As a concurrency token, ConcurrencyStamp goes into the WHERE clause of every
                    // update and delete; if another writer changed it first, no row matches and EF
                    // Core throws DbUpdateConcurrencyException.
                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedName")
                        .HasMaxLength(256);

                    b.Property<int>("RoleType")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // The unique index is filtered to non-null names, so any number of roles may
                    // have a null NormalizedName while two non-null equal names are rejected.
                    b.HasIndex("NormalizedName")
                        .IsUnique()
                        .HasName("RoleNameIndex")
                        .HasFilter("[NormalizedName] IS NOT NULL");

                    b.ToTable("Roles","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
                    b.Property<long>("RunId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime?>("FinishedAt");

                    // RunScopeId has a database default of 0 equal to the CLR default, so a run
                    // created without a scope stores 0, and the foreign key then needs a RunScopes
                    // row with id 0.
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

                    // RunScopeIdentifier is a plain nullable int with no relationship in this
                    // model.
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
                        .ValueGeneratedOnAdd();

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
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("RunTypeId");

                    b.ToTable("RunTypes","dbo");
                });

            // Body is required and unbounded; Imports and Description are optional, Description
            // capped at 500 characters.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ScriptMethod", b =>
                {
                    b.Property<int>("ScriptMethodId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Body")
                        .IsRequired();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Imports");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ScriptMethodId");

                    b.ToTable("ScriptMethods","dbo");
                });

            // Code is required and limited to 100 characters; Body and Description are optional
            // and unbounded.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Snippet", b =>
                {
                    b.Property<int>("SnippetId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Body");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SnippetId");

                    b.ToTable("Snippets","dbo");
                });

            // Like DynamicProbe, the key is not generated here, so the caller must supply ProbeId.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.StaticProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<bool>("IsDeleted");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeId");

                    b.ToTable("Probes_Static","dbo");
                });

            // ControlScript is optional and unbounded; Name and Description follow the 100 and 500
            // limits used elsewhere.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Suite", b =>
                {
                    b.Property<int>("SuiteId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ControlScript");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("SuiteId");

                    b.ToTable("Suites","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", b =>
                {
                    b.Property<int>("SuiteSchedulingId")
                        .ValueGeneratedOnAdd();

                    // CronExpression is optional with 500 characters; the time zone is kept both
                    // as an IANA id and as a Windows id, each up to 50 characters, and the model
                    // does not require either.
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

                    b.Property<string>("TimeZoneIanaId")
                        .HasMaxLength(50);

                    b.Property<string>("TimeZoneWindowsId")
                        .HasMaxLength(50);

                    b.HasKey("SuiteSchedulingId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteSchedulings","dbo");
                });

            // SuiteTest is a join table: the key TestId plus SuiteId allows each test to appear at
            // most once per suite, and both sides cascade, so deleting either end removes the
            // link.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
                    b.Property<int>("TestId");

                    b.Property<int>("SuiteId");

                    // TestId leads the key, so lookups by test use the primary key index, and
                    // SuiteId needs the extra index below.
                    b.HasKey("TestId", "SuiteId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteTests","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test", b =>
                {
                    b.Property<int>("TestId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ControlScript");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    // MethodId is a required Guid; the Test to Method relationship below cascades,
                    // so deleting a method deletes every test that uses it.
                    b.Property<Guid>("MethodId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Status and Tags are unbounded strings with no limit, unlike the same data
                    // stored on alert triggers.
                    b.Property<string>("Status");

                    b.Property<string>("Tags");

                    b.HasKey("TestId");

                    b.HasIndex("MethodId");

                    b.ToTable("Tests","dbo");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.Property<int>("ParameterId")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("MethodParameterId");

                    b.Property<int>("TestId");

                    // decimal(18, 6) keeps six places after the point and twelve before it;
                    // 1.2345678 is stored as 1.234568, and the largest value is
                    // 999999999999.999999.
                    b.Property<decimal?>("ValueNumeric")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<string>("ValueString");

                    b.HasKey("ParameterId");

                    b.HasIndex("TestId");

                    b.ToTable("Parameters","dbo");
                });

            // TestResultId is a long identity, and all child tables of test results use long
            // foreign keys to match.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", b =>
                {
                    b.Property<long>("TestResultId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comment");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Exception");

                    b.Property<int>("ExecutionSequence");

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<int?>("MessageId");

                    // PayloadXmlString maps to the xml column PayloadXml, so only well-formed XML
                    // or null can be saved.
                    b.Property<string>("PayloadXmlString")
                        .HasColumnName("PayloadXml")
                        .HasColumnType("xml");

                    b.Property<long>("RunId");

                    // StatusId is stored as TestResultStatusId, matching the naming used for
                    // ProbeValue.
                    b.Property<int>("StatusId")
                        .HasColumnName("TestResultStatusId");

                    b.Property<int>("TestId");

                    b.HasKey("TestResultId");

                    b.HasIndex("RunId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestId");

                    b.ToTable("TestResults","dbo");
                });

            // This block matches the schema once Up has run: DetailsJson is present as a nullable
            // unbounded string, the same column that Up adds and Down drops.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<string>("DetailsJson");

                    b.Property<string>("Key")
                        .HasMaxLength(2000);

                    // LocationString is required and maps to the column Location with at most 4000
                    // characters; Key allows 2000 and Message 1000.
                    b.Property<string>("LocationString")
                        .IsRequired()
                        .HasColumnName("Location")
                        .HasMaxLength(4000);

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<string>("PayloadJson");

                    // ProbeValueId is a nullable long with no relationship configured, so the
                    // database does not check it against ProbeValues.
                    b.Property<long?>("ProbeValueId");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.HasKey("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefects","dbo");
                });

            // Mirrors the table created in Up column for column; if either side changes, the
            // snapshot and the database drift apart and the next scaffolded migration will try to
            // reconcile them.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.Property<long>("TestResultDefectStatsId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<long?>("ProbeValueId");

                    // Stored and Total are required ints; Up creates no default for them, so every
                    // insert must give both.
                    b.Property<int>("Stored");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.Property<int>("Total");

                    b.HasKey("TestResultDefectStatsId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefectStats","dbo");
                });

            // TestResultId is nullable here, so a parameter value may exist without a test result;
            // the relationship below sets no delete behavior.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.Property<long>("TestResultParameterValueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<long?>("TestResultId");

                    b.Property<long?>("ValueInteger");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("TestResultParameterValueId");

                    b.HasIndex("TestResultId");

                    b.ToTable("TestResultParameterValues","dbo");
                });

            // TestResultStatus is a lookup table referenced through
            // TestResults.TestResultStatusId; the relationship below cascades from it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultStatus", b =>
                {
                    b.Property<int>("TestResultStatusId")
                        .ValueGeneratedOnAdd();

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
                        .ValueGeneratedOnAdd();

                    // BoundToProbeId is optional; a rule with null is not bound to any probe, and
                    // the relationship below has no explicit delete behavior.
                    b.Property<int?>("BoundToProbeId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

                    // FaultTolerance uses decimal(18, 6), so a tolerance of 0.0000005 rounds to
                    // 0.000001 when saved.
                    b.Property<decimal>("FaultTolerance")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<int>("FaultToleranceType");

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("Script");

                    b.Property<int>("TestId");

                    b.HasKey("TestRuleId");

                    b.HasIndex("BoundToProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("TestRules","dbo");
                });

            // Each TestRuleResult copies FaultTolerance and FaultToleranceType from its rule into
            // its own columns, so the values stay in the row even if the rule is edited later.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.Property<long>("TestRuleResultId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    // Failures, Processed and Succeeded are long counters, while Successrate is
                    // stored as decimal(18, 6); the model holds all four but computes none of
                    // them.
                    b.Property<long>("Failures");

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

            // UnitId is a short identity key, so the table can hold at most 32767 positive ids.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Unit", b =>
                {
                    b.Property<short>("UnitId")
                        .ValueGeneratedOnAdd();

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

            // The composite key allows one plural and singular name per unit and language.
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

            // Id is stored in the column UserId, the name that every Identity child table uses for
            // its foreign key.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.User", b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserId");

                    b.Property<int>("AccessFailedCount");

                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    b.Property<string>("Email")
                        .HasMaxLength(200);

                    b.Property<bool>("EmailConfirmed");

                    b.Property<string>("Firstname")
                        .HasMaxLength(200);

                    b.Property<string>("ImportId")
                        .HasMaxLength(200);

                    b.Property<string>("ImportSource")
                        .HasMaxLength(500);

                    // IsEnabled defaults to true in the database; as with Probe.IsActive, a new
                    // user saved with false is not sent and ends up enabled.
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

                    // EmailIndex is not unique, so the database allows two users with the same
                    // normalized email.
                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    // UserNameIndex is unique but filtered to non-null values, so several users
                    // may have a null NormalizedUserName.
                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users","dbo");
                });

            // UserId is required and limited to 450 characters but has no relationship in this
            // model, so deleting a user does not remove their settings.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting", b =>
                {
                    b.Property<int>("UserSettingId")
                        .ValueGeneratedOnAdd();

                    // Key is required and up to 200 characters; no unique index exists, so the
                    // same key can be stored twice for one user.
                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(450);

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserSettingId");

                    b.ToTable("UserSettings","dbo");
                });

            // The Identity role claim is keyed by an int identity stored in the column
            // RoleClaimId; RoleId is required and indexed for lookups by role.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleClaimId");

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

            // Same shape for user claims: the int key is stored as UserClaimId and UserId is
            // required.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("UserClaimId");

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

            // A login is identified by provider plus provider key, so one external account can be
            // linked to only one user.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
                {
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

            // UserRole is a join table: the pair UserId and RoleId is the key, so a user holds
            // each role at most once.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles","dbo");
                });

            // A token is keyed by user, provider and name, so each user can keep one value per
            // provider and token name.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("LoginProvider");

                    b.Property<string>("Name");

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserId", "LoginProvider", "Name");

                    b.ToTable("UserTokens","dbo");
                });

            // Shares the QuotaTransactions table with its base; its rows carry the discriminator
            // CREDIT_BY_LICENSE and add the LicenseId and LicenseSignature columns.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransactionCreditByLicense", b =>
                {
                    b.HasBaseType("VELVERO.BrameLia.Server.Domain.QuotaTransaction");

                    b.Property<string>("LicenseId")
                        .HasMaxLength(250);

                    b.Property<byte[]>("LicenseSignature")
                        .IsRequired()
                        .HasMaxLength(500);

                    // Naming the base table again is required for table-per-hierarchy; a different
                    // table name here would not form a valid hierarchy mapping.
                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("CREDIT_BY_LICENSE");
                });

            // Rows with the discriminator PROBES_TAKEN add datasource and run columns;
            // DatasourceTypeString is stored in DatasourceType.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransactionProbesTaken", b =>
                {
                    b.HasBaseType("VELVERO.BrameLia.Server.Domain.QuotaTransaction");

                    b.Property<int>("DatasourceId");

                    b.Property<string>("DatasourceName")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("DatasourceTypeString")
                        .IsRequired()
                        .HasColumnName("DatasourceType")
                        .HasMaxLength(100);

                    // RunId and DatasourceId are plain values with no relationships, so these rows
                    // keep their numbers even after the run or datasource is gone.
                    b.Property<long>("RunId");

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("PROBES_TAKEN");
                });

            // From here on the blocks add relationships only; they are kept apart from the
            // property blocks so every entity exists before anything refers to it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    // Cascade: deleting an alert deletes its handlers; Alert.Handlers is the
                    // collection side.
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
                    // WithMany has no navigation, so Dialect has no collection of datasources; the
                    // cascade still removes them when a dialect is deleted.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Dialect", "Dialect")
                        .WithMany()
                        .HasForeignKey("DialectId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a datasource cascades to its dynamic probes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Datasource", "Datasource")
                        .WithMany()
                        .HasForeignKey("DatasourceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting an instance removes its parameters; the Quota relationship further down
            // cascades from Instance too.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Instance", "Instance")
                        .WithMany()
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Both ends cascade, so a translation is removed when its method or its language is
            // deleted.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Entity")
                        .WithMany("Translations")
                        .HasForeignKey("EntityKey")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language")
                        .WithMany()
                        .HasForeignKey("LanguageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Fields and Items both cascade from ParameterList, so deleting a list clears both
            // tables for it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField", b =>
                {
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

            // Deleting a test cascades to its probes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Restrict toward Probe means a probe that still has values cannot be deleted; the
            // values must go first, for example through the cascade from TestResult.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "Probe")
                        .WithMany("Values")
                        .HasForeignKey("ProbeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", "Status")
                        .WithMany()
                        .HasForeignKey("StatusId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Cascade from TestResult: deleting a result deletes its probe values.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ProbeValues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Quota depends on both Instance and Unit with cascade, so deleting either one removes
            // the quotas that use it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Quota", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Instance", "Instance")
                        .WithMany()
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Unit", "Unit")
                        .WithMany()
                        .HasForeignKey("UnitId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a quota cascades to all its transactions of every discriminator value.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransaction", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Quota", "Quota")
                        .WithMany("Transactions")
                        .HasForeignKey("QuotaId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a run scope or run type deletes every run that uses it, and through the
            // TestResult relationship below, those runs' results.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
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

            // Suite.Tests and Test.Suites are the two collection sides of the many-to-many link
            // held in SuiteTest.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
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

            // Parameters are owned by the test through the cascade.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany("Parameters")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Run, status and test all cascade into TestResult, so deleting any of them removes
            // the results and, through their own cascades, probe values, defects, defect stats and
            // rule results.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", b =>
                {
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

            // A defect is removed with its test result, but the Restrict link to its rule result
            // blocks deleting that rule result while the defect still points at it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("Defects")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Matches the foreign keys created in Up; the collection side on TestResult is
            // DefectStats.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete is given for this optional link, so EF Core's default for
                    // optional relationships applies: tracked stats rows get a null
                    // TestRuleResultId when their rule result is deleted in the same context.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany()
                        .HasForeignKey("TestRuleResultId");
                });

            // Optional and without OnDelete, so the same default applies: tracked parameter values
            // have TestResultId set to null instead of being deleted.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

            // BoundToProbe has no collection on Probe and uses the optional default; the Test link
            // cascades, so deleting a test removes its rules.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "BoundToProbe")
                        .WithMany()
                        .HasForeignKey("BoundToProbeId");

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany("Rules")
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Rule results go with their test result, but Restrict on TestRule means a rule with
            // stored results cannot be deleted until those results are gone.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("RuleResults")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRule", "TestRule")
                        .WithMany("Results")
                        .HasForeignKey("TestRuleId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // As with MethodTranslation, a unit translation is removed when its unit or its
            // language is deleted.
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

            // HasOne gives no navigation name here, since the Identity claim types have no
            // reference to Role; the cascade still removes a role's claims with the role.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // User claims, logins, roles and tokens all cascade from User, so deleting a user
            // removes every Identity row tied to it.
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

            // The join row depends on both ends, so deleting either the role or the user deletes
            // the link.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Tokens are the last dependents of User; with this block every Identity table
            // referencing Users or Roles is covered by a cascade.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
