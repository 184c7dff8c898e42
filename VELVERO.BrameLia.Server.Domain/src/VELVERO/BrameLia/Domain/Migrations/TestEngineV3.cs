/*
 * Changes the ProbeValues table so that Duration holds a double instead of an int, adds four
 * nullable double columns (CacheDuration, ConvertDuration, OtherDuration and ReadDuration), and
 * then runs the script keyed by this migration's id and "DurationChangeType". Down walks the same
 * steps backwards: it undoes that script first, drops the four columns, and only then turns
 * Duration back into an int. MIGRATION_ID is the one value that the Migration attribute and both
 * script calls share, so all three stay tied to the same key. BuildTargetModel records the whole
 * entity model as it stands after Up, including the new ProbeValue properties, and names every
 * entity by string rather than by CLR type.
 */
using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace VELVERO.BrameLia.Domain.Migrations
{
    /// <summary>
    /// DbContext ties this migration to DomainContext, so EF Core only applies it when migrating
    /// that context. Migration supplies the id that EF Core records in its history table and orders
    /// migrations by. It reads that id from the same constant the script calls use.
    /// </summary>
    [DbContext(typeof(DomainContext))]
    [Migration(MIGRATION_ID)]
    public class TestEngineV3 : VELVERO.BrameLia.Common.EntityFramework.Migrations.MigrationBase
    {
        /// <summary>
        /// This one string is both the migration id and the first argument to ExecuteSqlScriptAsync
        /// and UndoSqlScriptAsync. Changing it changes the history entry EF Core expects and the
        /// key both script calls receive, all at once.
        /// </summary>
        private const string MIGRATION_ID = "20180726141122_TestEngineV3";

        /// <summary>
        /// Each builder call below appends an operation, and EF Core executes the recorded
        /// operations in the order they were added. The type change on Duration therefore comes
        /// first, then the four new columns. The script call comes last and receives the builder
        /// with all five operations already recorded.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both nullable and oldNullable are true, so only the type changes, from int to
            // double, which EF Core maps to SQL Server float. Every int fits a double exactly: a
            // stored 1500 becomes 1500.0 and a NULL stays NULL, so no row loses data on the way
            // up.
            migrationBuilder.AlterColumn<double>(
                name: "Duration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true,
                oldClrType: typeof(int),
                oldNullable: true);

            // The new columns are nullable and have no default, so rows already in ProbeValues get
            // NULL and inserts that leave them out stay valid. The ProbeValue model below declares
            // all four as double? to match.
            migrationBuilder.AddColumn<double>(
                name: "CacheDuration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true);

            // ConvertDuration follows the same pattern as CacheDuration: a float column, NULL for
            // every existing row, and no default value.
            migrationBuilder.AddColumn<double>(
                name: "ConvertDuration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "OtherDuration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true);

            // ReadDuration is the last of the four additions. All four sit on the same table and
            // schema, so the script that follows sees them together.
            migrationBuilder.AddColumn<double>(
                name: "ReadDuration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true);

            // This call comes after all five column operations, so whatever it sets up can refer
            // to the double Duration and the four new columns. Up is synchronous, so Wait() blocks
            // until the returned task finishes. If the task faults, Wait throws an
            // AggregateException that wraps the failure, and Up fails with it.
            SqlScriptMigrator.ExecuteSqlScriptAsync(migrationBuilder, MIGRATION_ID, "DurationChangeType").Wait();
        }

        /// <summary>
        /// Down reverses Up in reverse order. The script is undone first, while the four duration
        /// columns still exist and Duration is still double. The extra columns are dropped next,
        /// and Duration is narrowed last, once nothing else depends on its double type.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Passing the same MIGRATION_ID and "DurationChangeType" as Up pairs this undo with
            // the script Up ran. As in Up, Wait() makes the asynchronous call blocking and
            // rethrows a failure wrapped in an AggregateException, which stops Down before any
            // column is dropped.
            SqlScriptMigrator.UndoSqlScriptAsync(migrationBuilder, MIGRATION_ID, "DurationChangeType").Wait();

            // Dropping CacheDuration, ConvertDuration, OtherDuration and ReadDuration discards
            // whatever timings they hold. Unlike Duration, these have no int column to fall back
            // to, so their data is not carried back down.
            migrationBuilder.DropColumn(
                name: "CacheDuration",
                table: "ProbeValues",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "ConvertDuration",
                table: "ProbeValues",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "OtherDuration",
                table: "ProbeValues",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "ReadDuration",
                table: "ProbeValues",
                schema: "dbo");

            // Narrowing Duration from double to int cannot keep fractional parts, so a timing
            // stored as 12.75 comes back as a whole number. A double above the int maximum of
            // 2,147,483,647 has no int to convert to. Nullability again stays unchanged, so NULL
            // rows pass through as NULL.
            migrationBuilder.AlterColumn<int>(
                name: "Duration",
                table: "ProbeValues",
                schema: "dbo",
                nullable: true,
                oldClrType: typeof(double),
                oldNullable: true);
        }

        /// <summary>
        /// Describes the complete model as it stands once Up has run: every entity with its
        /// columns, keys, indexes and relationships. Entities are named by their full type-name
        /// strings and properties by name, so this description does not depend on the domain
        /// classes keeping these shapes later on. Column settings such as HasColumnName,
        /// HasColumnType and HasMaxLength here decide the SQL Server types that match each
        /// property.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The identity-column strategy makes SQL Server generate the integer keys marked
            // ValueGeneratedOnAdd below, such as AlertId or the long ProbeValueId, rather than EF
            // Core assigning them on the client.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

            // Alert pairs IsDeleted with a nullable DeletedAt, the same pair found on Probe, Test,
            // TestRule and several others. Because DeletedAt is DateTime?, rows that were never
            // deleted hold NULL there. Description is required up to 500 characters and Name up to
            // 100, the widths most entities here use.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert", b =>
                {
                    b.Property<int>("AlertId")
                        .ValueGeneratedOnAdd();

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

            // ConfigurationXmlString is stored in a column named Configuration with SQL Server's
            // xml type, so the database accepts only well-formed XML text on write. AlertId is
            // indexed because it is the foreign key to Alert, and the relationship declared
            // further down cascades deletes from Alert.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    b.Property<int>("AlertHandlerId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AlertId");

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

            // AlertTrigger keeps its text settings within fixed widths: Events, EventScopes and
            // Status up to 100 characters, and Suites, Tags and Tests up to 500. Script has no
            // length limit and maps to nvarchar(max). Like AlertHandler, it hangs off Alert
            // through the indexed AlertId and is removed together with its alert.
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

            // Datasource keeps a ConnectionString column next to a byte[]
            // ConnectionStringEncrypted column that has no length limit, and its XML configuration
            // lives in the xml column ConfigurationXml. TypeString is stored in a column named
            // Type, so the table shows Type while the entity exposes TypeString. InstanceParameter
            // and Quota use the same renaming.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", b =>
                {
                    b.Property<int>("DatasourceId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("ConfigurationXml")
                        .HasColumnType("xml");

                    b.Property<string>("ConnectionString")
                        .HasColumnName("ConnectionString");

                    b.Property<byte[]>("ConnectionStringEncrypted");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // DialectId is a required int and is indexed for the relationship to Dialect
                    // declared below. Deleting a Dialect cascades to its Datasources and, through
                    // DynamicProbe's cascade, to their dynamic probes.
                    b.Property<int>("DialectId");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnName("Type");

                    b.HasKey("DatasourceId");

                    b.HasIndex("DialectId");

                    b.ToTable("Datasources","dbo");
                });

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

            // ProbeId here has no ValueGeneratedOnAdd, so the database never produces it for this
            // table and it must be set before insert. Query is required and unbounded. Column,
            // Filter, Function and IdentityColumn each allow up to 1000 characters, while
            // ExtractionString is stored as Extraction and capped at 100.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<string>("Column")
                        .HasMaxLength(1000);

                    b.Property<int>("DatasourceId");

                    b.Property<DateTime?>("DeletedAt");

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

                    b.Property<string>("Query")
                        .IsRequired();

                    b.Property<int>("QueryTimeout");

                    b.HasKey("ProbeId");

                    b.HasIndex("DatasourceId");

                    b.ToTable("Probes_Dynamic","dbo");
                });

            // Instance stores SMTP settings. The username and password go into columns named
            // SmtpUsername and SmtpPassword as byte arrays of at most 500 bytes, while the
            // properties carry an Encrypted suffix. SmtpPort, SmtpAuthenticate and SmtpSSL are
            // non-nullable, so every instance row holds a value for each of them.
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

            // ToTable here names InstanceParameters without a schema, unlike the other tables,
            // which all name dbo. This table therefore lands in whatever default schema applies
            // rather than explicitly in dbo. ValueJson is required and unbounded.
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
                        .HasMaxLength(100)
                        .HasColumnName("Type");

                    b.Property<string>("ValueJson")
                        .IsRequired();

                    b.HasKey("InstanceParameterId");

                    b.HasIndex("InstanceId");

                    b.ToTable("InstanceParameters");
                });

            // Code is capped at 8 characters, and both Code and Name are nullable.
            // MethodTranslation and UnitTranslation both reference Language through LanguageId
            // with cascade delete, so removing a language removes every translation in it.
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

            // Method is the only entity here keyed by a Guid. With ValueGeneratedOnAdd on a Guid
            // key, EF Core assigns the value on the client before the insert; the identity-column
            // strategy above applies only to integer keys. Implementation is required up to 500
            // characters and UniqueName up to 100.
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

            // MethodTranslation has no key of its own. EntityKey and LanguageId together form its
            // key, so each Method has at most one translation per Language. EntityKey is a Guid so
            // that it matches Method's key type.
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

                    // The composite key's index leads with EntityKey, so lookups by LanguageId
                    // alone need this separate index.
                    b.HasIndex("LanguageId");

                    b.ToTable("MethodsTx","dbo");
                });

            // ParameterList uses the soft-delete pair again and adds a required Code of up to 100
            // characters. Its Fields and Items collections are the two relationships declared
            // below, and both cascade, so deleting a list removes its fields and items.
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

            // ParameterListItem uses a long key, a wider range than the int keys of ParameterList
            // and ParameterListField. Each item holds a required, unbounded DataJson text
            // alongside IsActive, Sort and the soft-delete pair.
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

            // Probe has two database defaults: IsActive defaults to true and Name to an empty
            // string. Because both are ValueGeneratedOnAdd with a default, EF Core leaves a column
            // out of the insert while its property still holds the CLR default, which is false for
            // IsActive and null for Name, and the database default applies instead.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.Property<int>("ProbeId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDeleted");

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

            // ProbeValue is the entity this migration changes. Duration is now double?, and
            // CacheDuration, ConvertDuration, OtherDuration and ReadDuration appear as double? as
            // well, matching the float columns Up creates. All five are nullable, so a value row
            // can carry any subset of the timings.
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

                    // StatusId is stored in the column ProbeValueStatusId, the same name as
                    // ProbeValueStatus's key. TestResult renames its StatusId to
                    // TestResultStatusId in the same way.
                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

                    b.Property<long>("TestResultId");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    b.Property<string>("ValueJson");

                    // ValueBoolean, ValueDateTime, ValueJson, ValueNumeric and ValueString are all
                    // nullable, so any of them may be empty in a given row, and ValueFormatted
                    // sits beside them as free text. No column type is given for ValueNumeric,
                    // unlike the decimal(18, 6) columns on TestParameter and TestRule.
                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeValueId");

                    // There is one index per foreign key: ProbeId, StatusId and TestResultId each
                    // back a relationship configured further down.
                    b.HasIndex("ProbeId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestResultId");

                    b.ToTable("ProbeValues","dbo");
                });

            // ProbeValueStatus and TestResultStatus share the same shape: a required Name and
            // Description under an identity key. ProbeValue and TestResult reference them through
            // their renamed StatusId columns.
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

            // Quota holds a decimal Balance and a required Signature of up to 500 bytes. UnitId is
            // a short because Unit's key is a short, and a foreign key has to have the same type
            // as the key it references.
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
                        .HasMaxLength(100)
                        .HasColumnName("Type");

                    b.Property<short>("UnitId");

                    b.HasKey("QuotaId");

                    b.HasIndex("InstanceId");

                    b.HasIndex("UnitId");

                    b.ToTable("Quotas","dbo");
                });

            // QuotaTransaction is the base of a table-per-hierarchy mapping. It and its two
            // subtypes below all map to QuotaTransactions, and the required QuotaTransactionType
            // column tells their rows apart. EF Core stores subtype-only properties, such as
            // LicenseId or RunId, in columns of this same table.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransaction", b =>
                {
                    b.Property<long>("QuotaTransactionId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comments")
                        .HasMaxLength(1000);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<decimal>("Quantity");

                    b.Property<int>("QuotaId");

                    // Type, an int, is a separate column from the string discriminator
                    // QuotaTransactionType. Only the discriminator decides which CLR type a row is
                    // materialized as.
                    b.Property<string>("QuotaTransactionType")
                        .IsRequired();

                    b.Property<byte[]>("Signature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<decimal>("TotalValue");

                    b.Property<int>("Type");

                    b.Property<decimal>("UnitValue");

                    b.HasKey("QuotaTransactionId");

                    b.HasIndex("QuotaId");

                    b.ToTable("QuotaTransactions","dbo");

                    // Rows of the base type itself carry the discriminator value
                    // "QuotaTransaction". The subtypes use "CREDIT_BY_LICENSE" and "PROBES_TAKEN",
                    // and a row with any other value there has no type in this model to map to.
                    b.HasDiscriminator<string>("QuotaTransactionType").HasValue("QuotaTransaction");
                });

            // Role's string key Id is stored as RoleId. ConcurrencyStamp is a concurrency token,
            // so an update whose stamp no longer matches the stored one affects no row and EF Core
            // raises a concurrency exception. RoleType defaults to 0 in the database.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleId");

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

                    // RoleNameIndex is unique only over rows where NormalizedName is not NULL. Any
                    // number of roles may lack a normalized name, but no two roles can share one.
                    b.HasIndex("NormalizedName")
                        .IsUnique()
                        .HasName("RoleNameIndex")
                        .HasFilter("[NormalizedName] IS NOT NULL");

                    b.ToTable("Roles","dbo");
                });

            // Run uses a long key. FinishedAt may be NULL while StartedAt is always set.
            // RunScopeId defaults to 0 in the database, and because it is also the foreign key to
            // RunScope, a run saved with that default needs a RunScopes row whose id is 0.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
                    b.Property<long>("RunId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime?>("FinishedAt");

                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

                    // RunScopeIdentifier is a separate nullable int with no relationship in this
                    // model, unlike the required RunScopeId next to it.
                    b.Property<int?>("RunScopeIdentifier");

                    b.Property<int>("RunTypeId");

                    b.Property<DateTime>("StartedAt");

                    b.HasKey("RunId");

                    b.HasIndex("RunScopeId");

                    b.HasIndex("RunTypeId");

                    b.ToTable("Runs","dbo");
                });

            // RunScope and RunType share one shape: an identity int key with a required Name and
            // Description. Run references each of them with cascade delete, so deleting a scope or
            // a type removes its runs and, through TestResult's cascade, their test results.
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

            // ScriptMethod holds a required, unbounded Body, an optional Imports text and the
            // soft-delete pair. No relationship in this model involves it.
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

            // Snippet differs from ScriptMethod in two ways: Body is optional, and it has a
            // required Code of up to 100 characters.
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

            // Like DynamicProbe, StaticProbe has a ProbeId key that the database does not
            // generate. It holds one nullable column per value type: boolean, date-time, numeric
            // and string.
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

            // Suite holds an optional, unbounded ControlScript. Its schedulings and its links to
            // tests are the Schedulings and Tests collections configured below, and both cascade
            // from Suite.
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

            // SuiteScheduling keeps a CronExpression of up to 500 characters and two time-zone ids
            // of up to 50 characters each, one IANA and one Windows. Both ids are nullable, and
            // nothing in this model requires them to agree.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", b =>
                {
                    b.Property<int>("SuiteSchedulingId")
                        .ValueGeneratedOnAdd();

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

            // SuiteTest joins Suite and Test. Its key is the pair TestId, SuiteId, so a test can
            // be linked to a given suite only once.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
                    b.Property<int>("TestId");

                    b.Property<int>("SuiteId");

                    b.HasKey("TestId", "SuiteId");

                    // The composite key's index leads with TestId, which covers lookups by test.
                    // Lookups by suite alone need this separate index on SuiteId.
                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteTests","dbo");
                });

            // Test refers to its Method through a Guid MethodId, matching Method's Guid key.
            // Status and Tags are unbounded here, while AlertTrigger keeps its Status and Tags
            // within 100 and 500 characters.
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

                    b.Property<Guid>("MethodId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("Status");

                    b.Property<string>("Tags");

                    b.HasKey("TestId");

                    b.HasIndex("MethodId");

                    b.ToTable("Tests","dbo");
                });

            // TestParameter maps to a table named Parameters. ValueNumeric is decimal(18, 6): 18
            // digits in total, 6 of them after the point, so 123456789012.123456 fits but a
            // seventh fractional digit is not kept.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.Property<int>("ParameterId")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("MethodParameterId");

                    b.Property<int>("TestId");

                    b.Property<decimal?>("ValueNumeric")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<string>("ValueString");

                    b.HasKey("ParameterId");

                    b.HasIndex("TestId");

                    b.ToTable("Parameters","dbo");
                });

            // TestResult ties together a run, a test and a status through RunId, TestId and
            // StatusId, the last stored as TestResultStatusId, and each of the three is indexed.
            // PayloadXmlString goes into an xml column named PayloadXml. Message is capped at 1000
            // characters, while Exception and Comment are unbounded.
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

                    b.Property<string>("PayloadXmlString")
                        .HasColumnName("PayloadXml")
                        .HasColumnType("xml");

                    b.Property<long>("RunId");

                    b.Property<int>("StatusId")
                        .HasColumnName("TestResultStatusId");

                    b.Property<int>("TestId");

                    b.HasKey("TestResultId");

                    b.HasIndex("RunId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestId");

                    b.ToTable("TestResults","dbo");
                });

            // TestResultDefect belongs to a TestResult and may also point at a TestRuleResult
            // through the nullable TestRuleResultId. LocationString, stored as Location, is
            // required and allows up to 4000 characters, the widest bound in this model. Key
            // allows up to 2000.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<string>("Key")
                        .HasMaxLength(2000);

                    b.Property<string>("LocationString")
                        .IsRequired()
                        .HasColumnName("Location")
                        .HasMaxLength(4000);

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<string>("PayloadJson");

                    b.Property<long?>("ProbeValueId");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.HasKey("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefects","dbo");
                });

            // TestResultParameterValue is keyed by a long and holds a required Name with three
            // nullable typed values: integer, numeric and string. Its TestResultId is nullable, so
            // a row does not have to belong to a result.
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

            // TestRule may be bound to one Probe through the nullable BoundToProbeId.
            // FaultTolerance is decimal(18, 6) and FaultToleranceType is an int, and the same pair
            // of columns, with the same types, appears on TestRuleResult.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", b =>
                {
                    b.Property<int>("TestRuleId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("BoundToProbeId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000);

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

            // TestRuleResult keeps its counts, Processed, Succeeded and Failures, as longs, and
            // stores Successrate as decimal(18, 6), so a rate such as 0.987654 keeps all six
            // fractional digits. Status here is a plain int, not a foreign key to a status table.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.Property<long>("TestRuleResultId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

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

            // Unit's key is a short generated by the identity column, so unit ids cannot go past
            // 32,767. Code and GroupCode are required, up to 50 characters each.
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

            // UnitTranslation mirrors MethodTranslation. The pair EntityKey, LanguageId is its
            // key, and EntityKey is a short to match Unit's key, so each Unit has at most one
            // singular and plural name pair per Language.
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

            // User's string key Id is stored as UserId, and ConcurrencyStamp guards updates the
            // same way it does on Role. LockoutEnd is a DateTimeOffset?, so a lockout time keeps
            // its offset, and NULL means no lockout end is stored.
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

                    // As with Probe.IsActive, EF Core leaves IsEnabled out of an insert while it
                    // holds false, the CLR default, and the database default of true applies in
                    // that case.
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

                    // EmailIndex speeds up lookups by normalized e-mail but is not unique, so two
                    // users may share one. UserNameIndex, below, is unique and filtered to
                    // non-NULL names in the same way as RoleNameIndex.
                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users","dbo");
                });

            // UserSetting stores Key and Value pairs with a required UserId string of up to 450
            // characters. Key is capped at 200 characters and Value at 2000.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting", b =>
                {
                    b.Property<int>("UserSettingId")
                        .ValueGeneratedOnAdd();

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

            // The five ASP.NET Core Identity types from here on are named by their generic type
            // names with string keys. Role claims and user claims rename their int Id columns to
            // RoleClaimId and UserClaimId. All five tables are placed in dbo under the names
            // RoleClaims, UserClaims, UserLogins, UserRoles and UserTokens.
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

            // A login is keyed by the pair LoginProvider, ProviderKey, so each provider key
            // identifies at most one login row. UserId is required and indexed for the
            // relationship to User.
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

            // The composite key UserId, RoleId lets a user hold each role only once. The key's
            // index leads with UserId, so lookups by role need the separate RoleId index.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles","dbo");
                });

            // A token is keyed by UserId, LoginProvider and Name, giving one Value of up to 2000
            // characters per user, provider and name. The key leads with UserId, so lookups by
            // user need no separate index.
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

            // The credit-by-license subtype adds LicenseId and a required LicenseSignature to the
            // shared QuotaTransactions table. HasDiscriminator with no arguments reuses the base's
            // QuotaTransactionType column and writes "CREDIT_BY_LICENSE" for these rows.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransactionCreditByLicense", b =>
                {
                    b.HasBaseType("VELVERO.BrameLia.Server.Domain.QuotaTransaction");

                    b.Property<string>("LicenseId")
                        .HasMaxLength(250);

                    b.Property<byte[]>("LicenseSignature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("CREDIT_BY_LICENSE");
                });

            // The probes-taken subtype stores DatasourceId, DatasourceName, the type string (as
            // DatasourceType) and RunId as plain values in the row. None of these is declared as a
            // foreign key in this model, so the stored values stay as written even when the
            // Datasource they name changes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransactionProbesTaken", b =>
                {
                    b.HasBaseType("VELVERO.BrameLia.Server.Domain.QuotaTransaction");

                    b.Property<int>("DatasourceId");

                    b.Property<string>("DatasourceName")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("DatasourceTypeString")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnName("DatasourceType");

                    b.Property<long>("RunId");

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("PROBES_TAKEN");
                });

            // Relationships are declared from here on. Each HasOne names the principal entity and
            // this side's navigation, WithMany names the principal's collection (or none),
            // HasForeignKey picks the dependent's key property, and OnDelete sets what the
            // database does to dependent rows when the principal is deleted.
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

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Instance", "Instance")
                        .WithMany()
                        .HasForeignKey("InstanceId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test")
                        .WithMany()
                        .HasForeignKey("TestId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // The three relationships differ on delete. Removing a TestResult or a
            // ProbeValueStatus removes its values, but Restrict on Probe makes the database refuse
            // to delete a Probe that still has ProbeValues. With cascade here as well, ProbeValues
            // would be reachable from Test along two cascade paths, one through Probe and one
            // through TestResult, which SQL Server rejects.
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

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ProbeValues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Quota cascades from both Instance and Unit, and QuotaTransaction cascades from Quota
            // below. Deleting an Instance therefore removes its quotas together with all their
            // transactions, of every discriminator value.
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

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransaction", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Quota", "Quota")
                        .WithMany("Transactions")
                        .HasForeignKey("QuotaId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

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

            // Deleting a Method cascades to every Test that uses it. From there the cascade
            // reaches the test's probes, parameters, rules, suite links and results.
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

            // A TestResult is deleted along with its Run, its status row or its Test. Its
            // ProbeValues, Defects and RuleResults cascade from it in turn.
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

            // Deleting a TestResult removes its defects, while Restrict on TestRuleResult refuses
            // to delete a rule result that still has defects. TestRuleResult itself cascades from
            // TestResult, so cascading here too would give defects two cascade paths from
            // TestResult.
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

            // No OnDelete is given and TestResultId is nullable, so this is an optional
            // relationship left at EF Core's default delete behavior for optional relationships.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

            // BoundToProbeId is nullable and no OnDelete is given, so this optional link to Probe
            // uses the default behavior. The link to Test cascades, so a Test's rules go with it.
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

            // Restrict on TestRule means a rule that has results cannot be deleted. TestRuleResult
            // already cascades from Test through TestResult, so cascading through TestRule as well
            // would give it a second path from Test.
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

            // The Identity entities have no navigation to Role or User, so HasOne is called with
            // the principal type alone. Deleting a Role or a User cascades to its claims, logins,
            // role links and tokens.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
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
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
