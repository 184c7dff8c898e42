/*
 * Adds a nullable Fullname column of at most 400 characters to dbo.Users when applied, and drops
 * it again when reverted, taking any stored values with it. EF Core's migrator calls Up when this
 * migration is next in ID order and is not yet in its history table, and calls Down when the
 * database is rolled back past it. BuildTargetModel describes the whole entity model as it stands
 * after Up, and EF Core reads that model when turning this migration's operations into SQL Server
 * statements. The model first maps each entity to a table, with its keys, lengths, defaults and
 * indexes, and then, in a second pass, declares the foreign keys and their delete rules.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    /// <summary>
    /// DbContext binds the migration to DomainContext, so it is listed only for that context. The
    /// Migration ID must be unique. Migrations are applied in ascending order of their ID strings,
    /// so a later migration needs an ID that sorts after this one.
    /// </summary>
    [DbContext(typeof(DomainContext))]
    [Migration("20200317165814_Add_User_Fullname")]
    public class Add_User_Fullname : Migration
    {
        /// <summary>
        /// Runs once when the migration is applied. After it succeeds, EF Core records the ID in
        /// its migrations history table, so the migration is not run again.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, SQL Server can add it to a table that already holds
            // rows without needing a default: every existing user simply gets NULL. maxLength 400
            // makes it nvarchar(400), and it has to agree with the HasMaxLength(400) on the
            // Fullname property in the target model below.
            migrationBuilder.AddColumn<string>(
                name: "Fullname",
                schema: "dbo",
                table: "Users",
                maxLength: 400,
                nullable: true);
        }

        /// <summary>
        /// Reverses Up when the database is migrated back to an earlier migration. EF Core then
        /// removes this ID from the history table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored full name. Running Up again afterwards
            // brings the column back with all values NULL, not with the old values.
            migrationBuilder.DropColumn(
                name: "Fullname",
                schema: "dbo",
                table: "Users");
        }

        /// <summary>
        /// Describes the complete model after this migration, not only the change. EF Core reads it
        /// when generating SQL for Up, for example to resolve column types of the tables touched.
        /// Editing this method does not change the database by itself.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The model-wide identity strategy makes every integer key marked ValueGeneratedOnAdd
            // below an IDENTITY column, so SQL Server, not the code, assigns those keys on insert.
            // The first annotation records the EF Core product version the model was built with.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert", b =>
                {
                    // This int key becomes IDENTITY. If code sets a non-zero key on a new row, EF
                    // Core sends it, and SQL Server rejects explicit identity values unless
                    // IDENTITY_INSERT is on.
                    b.Property<int>("AlertId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("AlertTemplateId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    // IsRequired makes the column NOT NULL, and HasMaxLength(500) makes it
                    // nvarchar(500). Saving null fails. A 501-character value is not cut short;
                    // SQL Server refuses it with a truncation error.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    // IsDeleted and DeletedAt are independent columns and nothing in the schema
                    // links them, so code that sets one has to keep the other consistent.
                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("AlertId");

                    b.ToTable("Alerts","dbo");
                });

            // Each handler row belongs to exactly one Alert through the required AlertId, and it
            // is removed with that alert by the cascade declared further down.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", b =>
                {
                    b.Property<int>("AlertHandlerId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AlertId");

                    // In code the property is ConfigurationXmlString, but it is stored in a column
                    // named Configuration of SQL Server's xml type. The server parses the text on
                    // write and refuses malformed XML. LINQ queries use the property name; raw SQL
                    // uses the column name.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("Configuration")
                        .HasColumnType("xml");

                    b.Property<string>("HandlerType")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.HasKey("AlertHandlerId");

                    // Each relationship declared below comes with an index on its foreign key
                    // column. Finding all handlers of an alert, or cascading an alert delete, then
                    // uses this index instead of scanning the table.
                    b.HasIndex("AlertId");

                    b.ToTable("AlertHandlers","dbo");
                });

            // Trigger rows belong to an Alert in the same way as handlers do.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", b =>
                {
                    b.Property<int>("AlertTriggerId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AlertId");

                    // Events, EventScopes, Status, Suites, Tags and Tests are plain bounded
                    // strings of 100 or 500 characters. They have no foreign key, so their content
                    // is never checked against other tables.
                    b.Property<string>("EventScopes")
                        .HasMaxLength(100);

                    b.Property<string>("Events")
                        .HasMaxLength(100);

                    b.Property<bool>("IsCustomized");

                    // No length is given, so Script maps to nvarchar(max) and the database sets no
                    // size limit on it.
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

            // Each Datasource references a required Dialect. Deleting that dialect cascades to the
            // datasource and, from there, to its DynamicProbes.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", b =>
                {
                    b.Property<int>("DatasourceId")
                        .ValueGeneratedOnAdd();

                    // As in AlertHandler, the xml column type makes SQL Server refuse text that is
                    // not well-formed XML. Here the column is named ConfigurationXml.
                    b.Property<string>("ConfigurationXmlString")
                        .HasColumnName("ConfigurationXml")
                        .HasColumnType("xml");

                    // A plain nvarchar(max) column. The explicit column name equals the property
                    // name and changes nothing.
                    b.Property<string>("ConnectionString")
                        .HasColumnName("ConnectionString");

                    // Without a length, the byte array maps to varbinary(max). Neither this column
                    // nor the plain ConnectionString column is required by the model.
                    b.Property<byte[]>("ConnectionStringEncrypted");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<int>("DialectId");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // TypeString is required and stored in the column Type, so raw SQL has to
                    // refer to Type while LINQ uses TypeString.
                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    b.HasKey("DatasourceId");

                    b.HasIndex("DialectId");

                    b.ToTable("Datasources","dbo");
                });

            // A small lookup table that Datasource.DialectId references, with no navigation back
            // from Dialect to its datasources.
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

            // The key ProbeId is not marked as generated, so the caller must supply it on insert.
            // A second row with the same ProbeId violates the primary key.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<string>("Column")
                        .HasMaxLength(1000);

                    b.Property<int>("DatasourceId");

                    b.Property<DateTime?>("DeletedAt");

                    // Extraction is required, limited to 100 characters, and reached in code
                    // through ExtractionString.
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

                    // QueryTimeout is a NOT NULL int with no database default, so a probe saved
                    // without setting it stores 0. Query above is required text of unlimited
                    // length.
                    b.Property<int>("QueryTimeout");

                    b.HasKey("ProbeId");

                    b.HasIndex("DatasourceId");

                    // The table name differs from the entity name, so raw SQL has to use
                    // Probes_Dynamic.
                    b.ToTable("Probes_Dynamic","dbo");
                });

            // FrontendUrl is the only required string of Instance. The SMTP flag and port columns
            // are NOT NULL without defaults, so values left unset are stored as false and 0.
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

                    b.Property<string>("FrontendUrl")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.Property<string>("HeaderBgColor")
                        .HasMaxLength(25);

                    b.Property<bool>("SmtpAuthenticate");

                    b.Property<string>("SmtpHost")
                        .HasMaxLength(200);

                    // SmtpPasswordEncrypted, and SmtpUsernameEncrypted below, are byte arrays
                    // mapped to varbinary(500) columns named SmtpPassword and SmtpUsername. Those
                    // columns hold bytes, not text, and a value longer than 500 bytes is refused.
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

            // Each InstanceParameter belongs to one Instance. It carries a required Name and Type
            // and keeps its value as required, unbounded JSON text in ValueJson.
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

                    b.Property<string>("ValueJson")
                        .IsRequired();

                    b.HasKey("InstanceParameterId");

                    b.HasIndex("InstanceId");

                    // Unlike every other table here, no schema is named. The table is therefore
                    // created in the database user's default schema rather than explicitly in dbo.
                    b.ToTable("InstanceParameters");
                });

            // Issue links to four optional users and owns history items and test-result links,
            // which are removed with it by cascades declared below.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", b =>
                {
                    // A long key maps to bigint IDENTITY, so issue IDs can grow past the int limit
                    // of 2,147,483,647.
                    b.Property<long>("IssueId")
                        .ValueGeneratedOnAdd();

                    // The user foreign keys are strings. Because they are indexed and point at a
                    // string key, they are stored as nvarchar(450), the size EF Core gives indexed
                    // string columns. Null means that no user is linked.
                    b.Property<string>("AssignedToUserId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("DeletedByUserId");

                    // nvarchar(MAX) is spelled out here. It is the same type an unbounded string
                    // gets anyway, but this column stays NOT NULL.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(MAX)");

                    // Identifier is required and limited to 200 characters. Nothing in the schema
                    // makes it unique.
                    b.Property<string>("Identifier")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("OwnedByUserId");

                    // On insert, EF Core leaves out a property marked this way while it still
                    // holds its CLR default, so the database default fills it in. A new Issue
                    // whose Priority is left at 0 is stored with 30; Priority 10 is stored as 10.
                    // A stored 0 can only come from a later update.
                    b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(30);

                    // RowVersion is a concurrency token that SQL Server sets on every insert and
                    // update (rowversion). EF Core puts the loaded value into the WHERE clause of
                    // UPDATE and DELETE. If another writer changed the row in between, no row
                    // matches and SaveChanges throws DbUpdateConcurrencyException instead of
                    // overwriting the other write.
                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate();

                    // Status is a plain int with no foreign key or default, so the schema does not
                    // limit its values.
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

            // Each history item belongs to one Issue and one creating user. Both links are
            // required and cascade, so deleting either the issue or the user removes the items.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", b =>
                {
                    b.Property<long>("IssueHistoryItemId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Action")
                        .IsRequired();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId")
                        .IsRequired();

                    b.Property<string>("Field");

                    b.Property<long>("IssueId");

                    b.Property<Guid>("ItemGroup");

                    // Old and new values sit in parallel nullable columns (boolean, datetime,
                    // decimal, string and formatted text). A row can fill only the pair that
                    // matches its data and leave the rest NULL.
                    b.Property<bool?>("OldValueBoolean");

                    b.Property<DateTime?>("OldValueDateTime");

                    b.Property<string>("OldValueFormatted");

                    // A decimal with no column type maps to decimal(18, 2), so numeric history
                    // values keep only two decimal places.
                    b.Property<decimal?>("OldValueNumeric");

                    b.Property<string>("OldValueString");

                    // RelatedObjectId and RelatedObjectType have no foreign key, so nothing in the
                    // schema checks that the referenced row exists.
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

            // IssueTestResult links an Issue to a TestResult and, optionally, to a
            // TestResultDefect. Only the Issue side cascades on delete, as set in the
            // relationships below.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", b =>
                {
                    b.Property<long>("IssueTestResultId")
                        .ValueGeneratedOnAdd();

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

            // Code is limited to 8 characters. Both columns are nullable, and nothing makes codes
            // unique.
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

            // The identity strategy applies only to integer types. This Guid key is therefore a
            // uniqueidentifier column whose value EF Core supplies when a Method is added, not a
            // database IDENTITY.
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

            // The composite key (EntityKey, LanguageId) allows one translation per Method and
            // language; inserting a second one for the same pair violates the key. EntityKey is
            // also the foreign key to Method.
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

                    // Only LanguageId needs its own index. EntityKey already leads the primary
                    // key, which serves lookups and cascades by method.
                    b.HasIndex("LanguageId");

                    b.ToTable("MethodsTx","dbo");
                });

            // ParameterList owns Fields and Items, which cascade with it. Code is required but not
            // declared unique.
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

                    // AllowedValues is required and has a database default. When EF Core leaves it
                    // out on insert because it is still null, the default is stored instead of the
                    // row failing the NOT NULL rule. With no length set, it is nvarchar(max).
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

            // Each item keeps its data as required JSON text in DataJson. IsActive and IsDeleted
            // have no database defaults, so flags left unset are stored as false.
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

            // Probe belongs to a required Test and is deleted with it. ProbeValues, however, block
            // a direct probe delete, as configured below.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", b =>
                {
                    b.Property<int>("ProbeId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    // Under the same insert rule as Issue.Priority, EF Core leaves out an IsActive
                    // that is still false, so a new probe is stored with true. Only a later update
                    // can store false.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDeleted");

                    // Name is required, limited to 100 characters, and has a database default that
                    // fills it when the property is null on insert.
                    b.Property<string>("Name")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100)
                        .HasDefaultValue("");

                    // Number is a NOT NULL int. No index or uniqueness rule ties it to TestId.
                    b.Property<int>("Number");

                    b.Property<int>("TestId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("Probes","dbo");
                });

            // Each ProbeValue references a Probe, a TestResult and a ProbeValueStatus. All three
            // links are required and indexed.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", b =>
                {
                    b.Property<long>("ProbeValueId")
                        .ValueGeneratedOnAdd();

                    // double? maps to SQL Server float, nullable, so the schema fixes neither the
                    // precision nor the unit of these durations.
                    b.Property<double?>("CacheDuration");

                    b.Property<double?>("ConvertDuration");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<double?>("Duration");

                    b.Property<string>("Exception");

                    b.Property<double?>("OtherDuration");

                    b.Property<int>("ProbeId");

                    b.Property<string>("Query");

                    b.Property<double?>("ReadDuration");

                    // The property is StatusId in code and ProbeValueStatusId in the table. It is
                    // the foreign key to ProbeValueStatus.
                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

                    b.Property<long>("TestResultId");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    b.Property<string>("ValueFormatted");

                    // As in IssueHistoryItem, the value sits in parallel nullable columns: typed
                    // columns, JSON, formatted text, and a numeric column of type decimal(18, 2).
                    b.Property<string>("ValueJson");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeValueId");

                    b.HasIndex("ProbeId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestResultId");

                    b.ToTable("ProbeValues","dbo");
                });

            // The table name ProbeValueStatus is singular, unlike most tables here.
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

            // Quota references a required Instance and a required Unit and owns QuotaTransactions.
            // Deleting either parent cascades to the quota and then to its transactions.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Quota", b =>
                {
                    b.Property<int>("QuotaId")
                        .ValueGeneratedOnAdd();

                    // Balance is a decimal with no column type, so it is stored as decimal(18, 2).
                    b.Property<decimal>("Balance");

                    b.Property<int>("InstanceId");

                    // Signature is a required varbinary(500). The schema stores the bytes and does
                    // not check them.
                    b.Property<byte[]>("Signature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<string>("TypeString")
                        .IsRequired()
                        .HasColumnName("Type")
                        .HasMaxLength(100);

                    // UnitId is a short to match Unit's smallint key. The two types have to stay
                    // equal for the foreign key to hold.
                    b.Property<short>("UnitId");

                    b.HasKey("QuotaId");

                    b.HasIndex("InstanceId");

                    b.HasIndex("UnitId");

                    b.ToTable("Quotas","dbo");
                });

            // QuotaTransaction and its two derived types share this one table and are told apart
            // by the QuotaTransactionType discriminator column.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransaction", b =>
                {
                    b.Property<long>("QuotaTransactionId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comments")
                        .HasMaxLength(1000);

                    b.Property<DateTime>("CreatedAt");

                    b.Property<decimal>("Quantity");

                    b.Property<int>("QuotaId");

                    // The discriminator is a required, unbounded string. EF Core writes it from
                    // the entity's CLR type, so code does not set it.
                    b.Property<string>("QuotaTransactionType")
                        .IsRequired();

                    b.Property<byte[]>("Signature")
                        .IsRequired()
                        .HasMaxLength(500);

                    // Quantity, TotalValue and UnitValue are plain decimals, hence decimal(18, 2).
                    // Nothing in the schema ties TotalValue to the other two.
                    b.Property<decimal>("TotalValue");

                    // Type is a separate int column from the discriminator, and the schema does
                    // not keep the two in step.
                    b.Property<int>("Type");

                    b.Property<decimal>("UnitValue");

                    b.HasKey("QuotaTransactionId");

                    b.HasIndex("QuotaId");

                    b.ToTable("QuotaTransactions","dbo");

                    // Rows of the base type store QuotaTransaction in the discriminator column.
                    // Each derived type further down registers its own value. EF Core uses these
                    // values both to write new rows and to pick the CLR type when reading them.
                    b.HasDiscriminator<string>("QuotaTransactionType").HasValue("QuotaTransaction");
                });

            // Role maps ASP.NET Core Identity roles to dbo.Roles and adds Description and RoleType
            // columns.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", b =>
                {
                    // The key property Id is stored in RoleId, and as a string key it becomes
                    // nvarchar(450). ValueGeneratedOnAdd does not create an IDENTITY column here,
                    // because the identity strategy applies only to numbers.
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleId");

                    // ConcurrencyStamp is compared in the WHERE clause of updates. Saving a role
                    // that someone else changed after it was loaded fails with
                    // DbUpdateConcurrencyException.
                    b.Property<string>("ConcurrencyStamp")
                        .IsConcurrencyToken()
                        .HasMaxLength(50);

                    b.Property<string>("Description")
                        .HasMaxLength(500);

                    b.Property<string>("Name")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedName")
                        .HasMaxLength(256);

                    // The database default 0 equals the int CLR default. Whether EF Core sends 0
                    // or leaves the column out, a new role stores 0.
                    b.Property<int>("RoleType")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // The unique index is filtered to non-null names. Without the filter, SQL
                    // Server treats NULL as a value and allows only one role without a normalized
                    // name. With it, any number of NULLs are allowed, while two roles with the
                    // same normalized name are refused.
                    b.HasIndex("NormalizedName")
                        .IsUnique()
                        .HasName("RoleNameIndex")
                        .HasFilter("[NormalizedName] IS NOT NULL");

                    b.ToTable("Roles","dbo");
                });

            // Run references a required RunScope and a required RunType. Test results belong to a
            // Run and are deleted with it.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", b =>
                {
                    b.Property<long>("RunId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime?>("FinishedAt");

                    // RunScopeId is a required foreign key with database default 0. A run inserted
                    // while the property is 0 stores 0, so a RunScopes row with key 0 must exist
                    // or the insert fails the foreign key check.
                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

                    // RunScopeIdentifier is a nullable int with no foreign key, and it is separate
                    // from RunScopeId.
                    b.Property<int?>("RunScopeIdentifier");

                    b.Property<int>("RunTypeId");

                    b.Property<DateTime>("StartedAt");

                    b.HasKey("RunId");

                    b.HasIndex("RunScopeId");

                    b.HasIndex("RunTypeId");

                    b.ToTable("Runs","dbo");
                });

            // Lookup table for Run.RunScopeId. Deleting a scope cascades to its runs and, from
            // them, to their test results.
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

            // Lookup table for Run.RunTypeId, with the same cascade chain as RunScope.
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

            // No relationship in this model refers to ScriptMethod. Body is required unbounded
            // text; Imports is optional unbounded text.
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

            // Snippet also has no relationships. Code is required but not unique.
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

            // StaticProbe uses ProbeId as its key, but the key is not generated and no foreign key
            // is declared for it here. The caller must supply a ProbeId on insert, and a duplicate
            // violates the primary key.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.StaticProbe", b =>
                {
                    b.Property<int>("ProbeId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<bool>("IsDeleted");

                    b.Property<bool?>("ValueBoolean");

                    b.Property<DateTime?>("ValueDateTime");

                    // A decimal with no column type maps to decimal(18, 2). The other value
                    // columns are nullable as well, so a row can fill just one of them.
                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("ProbeId");

                    b.ToTable("Probes_Static","dbo");
                });

            // Suite owns SuiteSchedulings and SuiteTests, and both cascade with it. ControlScript
            // is optional unbounded text.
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

            // A schedule belongs to one Suite. CronExpression and both time zone columns are
            // optional, and the schema does not require them even when IsActive is true.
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

            // SuiteTest is the many-to-many join between Suite and Test, reached through
            // Suite.Tests and Test.Suites. It has no columns besides the two keys.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", b =>
                {
                    b.Property<int>("TestId");

                    b.Property<int>("SuiteId");

                    // The composite key (TestId, SuiteId) lets a test appear at most once in a
                    // suite; adding the same pair again violates the key. Because TestId leads the
                    // key, SuiteId gets the separate index below for lookups by suite.
                    b.HasKey("TestId", "SuiteId");

                    b.HasIndex("SuiteId");

                    b.ToTable("SuiteTests","dbo");
                });

            // Test references a Method and owns Probes, Parameters, Rules, SuiteTests and
            // TestResults, all of which cascade when the test is deleted.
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

                    // Stored in the column IssueProcessing with database default DISABLED. A Test
                    // inserted with the property null gets DISABLED instead of failing NOT NULL,
                    // while any value that is set is written as given.
                    b.Property<string>("IssueProcessingString")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnName("IssueProcessing")
                        .HasMaxLength(100)
                        .HasDefaultValue("DISABLED");

                    // MethodId is a required Guid foreign key. Deleting the Method cascades to
                    // every Test that uses it and on through their dependants.
                    b.Property<Guid>("MethodId");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // Status and Tags are optional unbounded strings, and the schema enforces no
                    // structure on them.
                    b.Property<string>("Status");

                    b.Property<string>("Tags");

                    b.HasKey("TestId");

                    b.HasIndex("MethodId");

                    b.ToTable("Tests","dbo");
                });

            // TestParameter rows belong to a Test. MethodParameterId is a Guid with no foreign key
            // in this model.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", b =>
                {
                    b.Property<int>("ParameterId")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("MethodParameterId");

                    b.Property<int>("TestId");

                    // decimal(18, 6) holds six decimal places and twelve integer digits, so the
                    // largest value is 999999999999.999999, and a value such as 0.1234567 cannot
                    // be held exactly.
                    b.Property<decimal?>("ValueNumeric")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<string>("ValueString");

                    b.HasKey("ParameterId");

                    b.HasIndex("TestId");

                    // The table is named Parameters, and its key column is ParameterId. Both
                    // differ from the entity name.
                    b.ToTable("Parameters","dbo");
                });

            // TestResult belongs to a Run and references its Test and a TestResultStatus. It owns
            // probe values, defects, defect stats, rule results, parameter values and issue links.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", b =>
                {
                    b.Property<long>("TestResultId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comment");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("Exception");

                    // ExecutionSequence is a NOT NULL int with no default and no uniqueness rule.
                    b.Property<int>("ExecutionSequence");

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    // MessageId is a nullable int with no foreign key. Message above is limited to
                    // 1000 characters.
                    b.Property<int?>("MessageId");

                    // Stored in PayloadXml as SQL Server xml, so the text has to be well-formed
                    // XML.
                    b.Property<string>("PayloadXmlString")
                        .HasColumnName("PayloadXml")
                        .HasColumnType("xml");

                    b.Property<long>("RunId");

                    // StatusId maps to the TestResultStatusId column, which is the foreign key to
                    // TestResultStatus.
                    b.Property<int>("StatusId")
                        .HasColumnName("TestResultStatusId");

                    b.Property<int>("TestId");

                    b.HasKey("TestResultId");

                    b.HasIndex("RunId");

                    b.HasIndex("StatusId");

                    b.HasIndex("TestId");

                    b.ToTable("TestResults","dbo");
                });

            // Each defect belongs to a TestResult and, optionally, to a TestRuleResult.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<string>("DetailsJson");

                    b.Property<string>("Key")
                        .HasMaxLength(2000);

                    // Location is required and may be up to 4000 characters, the largest bounded
                    // nvarchar length SQL Server allows. A longer value is refused.
                    b.Property<string>("LocationString")
                        .IsRequired()
                        .HasColumnName("Location")
                        .HasMaxLength(4000);

                    b.Property<string>("Message")
                        .HasMaxLength(1000);

                    b.Property<string>("PayloadJson");

                    // ProbeValueId has no foreign key, so nothing in the schema checks that the
                    // ProbeValue exists.
                    b.Property<long?>("ProbeValueId");

                    b.Property<long>("TestResultId");

                    b.Property<long?>("TestRuleResultId");

                    b.HasKey("TestResultDefectId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleResultId");

                    b.ToTable("TestResultDefects","dbo");
                });

            // Defect stats rows carry the same links as defects (TestResult, optional
            // TestRuleResult, optional ProbeValueId and Code) plus Total and Stored counts as
            // ints.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.Property<long>("TestResultDefectStatsId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<long?>("ProbeValueId");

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
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    // TestResultId is nullable, which makes this the one optional link to
                    // TestResult. No delete rule is set, so the database does not cascade:
                    // deleting a result that still has parameter values fails, unless EF Core is
                    // tracking them and sets their key to null.
                    b.Property<long?>("TestResultId");

                    // ValueInteger is a bigint. Together with ValueNumeric (decimal(18, 2)) and
                    // ValueString, all nullable, one row can hold a value of any of these kinds.
                    b.Property<long?>("ValueInteger");

                    b.Property<decimal?>("ValueNumeric");

                    b.Property<string>("ValueString");

                    b.HasKey("TestResultParameterValueId");

                    b.HasIndex("TestResultId");

                    b.ToTable("TestResultParameterValues","dbo");
                });

            // Lookup table for TestResult.StatusId. Deleting a status cascades to its test
            // results.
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

            // TestRule belongs to a Test and may be bound to one Probe through the optional
            // BoundToProbeId.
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

                    // FaultTolerance is a required decimal(18, 6). FaultToleranceType is an int
                    // whose values no lookup table limits.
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

            // TestRuleResult has its own FaultTolerance and FaultToleranceType columns, so editing
            // the TestRule later does not change results already stored.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", b =>
                {
                    b.Property<long>("TestRuleResultId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedAt");

                    // Failures, Processed and Succeeded are bigints. No check ties them to each
                    // other or to Successrate.
                    b.Property<long>("Failures");

                    b.Property<decimal>("FaultTolerance")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<int>("FaultToleranceType");

                    b.Property<long>("Processed");

                    b.Property<int>("Status");

                    b.Property<long>("Succeeded");

                    // decimal(18, 6) keeps six decimal places, so a rate of 2 out of 3 is stored
                    // as about 0.666667, not as the exact fraction.
                    b.Property<decimal>("Successrate")
                        .HasColumnType("decimal(18, 6)");

                    b.Property<long>("TestResultId");

                    b.Property<int>("TestRuleId");

                    b.HasKey("TestRuleResultId");

                    b.HasIndex("TestResultId");

                    b.HasIndex("TestRuleId");

                    b.ToTable("TestRuleResults","dbo");
                });

            // Unit has a smallint IDENTITY key, which allows at most 32767 positive keys.
            // Quota.UnitId and UnitTranslation.EntityKey have to use the same short type.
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

            // Same pattern as MethodTranslation: one row per Unit and language, keyed by
            // (EntityKey, LanguageId), with EntityKey as the short foreign key to Unit.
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

            // User adds name, import and enabled fields to the ASP.NET Core Identity columns and
            // is stored in dbo.Users.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.User", b =>
                {
                    // The key property Id is stored in the UserId column. As a string key it maps
                    // to nvarchar(450), the same size as the indexed user foreign keys elsewhere.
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

                    // Firstname and Lastname allow 200 characters each, while Fullname allows 400.
                    // The schema does not derive Fullname from them, so code that writes one has
                    // to keep the others in step where they should agree.
                    b.Property<string>("Firstname")
                        .HasMaxLength(200);

                    // This is the state Up creates: an optional nvarchar(400). A change to its
                    // length has to be made here and in Up together.
                    b.Property<string>("Fullname")
                        .HasMaxLength(400);

                    b.Property<string>("ImportId")
                        .HasMaxLength(200);

                    b.Property<string>("ImportSource")
                        .HasMaxLength(500);

                    // Under the same insert rule as Probe.IsActive, EF Core leaves out an
                    // IsEnabled that is still false, so a new user is stored as enabled.
                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(true);

                    b.Property<string>("Lastname")
                        .HasMaxLength(200);

                    b.Property<bool>("LockoutEnabled");

                    // LockoutEnd is stored as a nullable datetimeoffset, which keeps the offset.
                    // NULL means there is no lockout end.
                    b.Property<DateTimeOffset?>("LockoutEnd");

                    b.Property<string>("NormalizedEmail")
                        .HasMaxLength(256);

                    b.Property<string>("NormalizedUserName")
                        .HasMaxLength(256);

                    // PasswordHash is limited to 100 characters, and SQL Server refuses a longer
                    // value on save.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(100);

                    b.Property<string>("PhoneNumber")
                        .HasMaxLength(50);

                    b.Property<bool>("PhoneNumberConfirmed");

                    b.Property<string>("SecurityStamp")
                        .HasMaxLength(256);

                    b.Property<bool>("TwoFactorEnabled");

                    // UserName allows 100 characters while NormalizedUserName allows 256, so for
                    // names that keep their length when normalized, the 100-character limit is the
                    // one reached first.
                    b.Property<string>("UserName")
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    // EmailIndex is not unique, so two users may share a normalized e-mail at the
                    // database level.
                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    // As with RoleNameIndex, uniqueness applies only to non-null values: two users
                    // with the same normalized user name are refused, while users without one are
                    // allowed.
                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users","dbo");
                });

            // UserSetting keeps Key and Value strings per user. Nothing makes the pair (UserId,
            // Key) unique, so the schema allows the same key more than once for a user.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting", b =>
                {
                    b.Property<int>("UserSettingId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200);

                    // UserId is required and sized like the user key, but no relationship to User
                    // is declared. The database therefore neither checks that the user exists nor
                    // removes settings together with the user.
                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(450);

                    b.Property<string>("Value")
                        .HasMaxLength(2000);

                    b.HasKey("UserSettingId");

                    b.ToTable("UserSettings","dbo");
                });

            // The Identity claim, login, role-link and token entities use the framework's generic
            // types with string keys. They are mapped into the dbo schema with their own table and
            // key column names.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RoleClaimId");

                    b.Property<string>("ClaimType")
                        .HasMaxLength(450);

                    b.Property<string>("ClaimValue")
                        .HasMaxLength(2000);

                    // RoleId is the required foreign key to Role and is indexed below. Deleting a
                    // role cascades to its claims.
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

            // External logins are keyed by (LoginProvider, ProviderKey), so one provider account
            // can be linked to only one user. UserId points at that user, and the login is deleted
            // with the user.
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

            // The key (UserId, RoleId) prevents duplicate role assignments. RoleId gets its own
            // index because it is the second key column.
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
                {
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles","dbo");
                });

            // Tokens are keyed by user, provider and name, so each user holds at most one token
            // value per provider and name. Value is capped at 2000 characters.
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

            // A derived QuotaTransaction stored in the same QuotaTransactions table, with
            // discriminator value CREDIT_BY_LICENSE.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.QuotaTransactionCreditByLicense", b =>
                {
                    b.HasBaseType("VELVERO.BrameLia.Server.Domain.QuotaTransaction");

                    // Columns of derived types are added to the shared table and made nullable
                    // there, because rows of the other types leave them empty. LicenseSignature is
                    // therefore required by EF Core for this type but nullable in SQL Server.
                    b.Property<string>("LicenseId")
                        .HasMaxLength(250);

                    b.Property<byte[]>("LicenseSignature")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("CREDIT_BY_LICENSE");
                });

            // The second derived type, marked PROBES_TAKEN. Its DatasourceId and RunId have no
            // foreign keys, so deleting that datasource or run neither cascades to these rows nor
            // is blocked by them. DatasourceName and DatasourceType are stored as text beside the
            // ID.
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

                    b.Property<long>("RunId");

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator().HasValue("PROBES_TAKEN");
                });

            // From here on, the same entities are revisited to declare relationships. HasOne names
            // the principal type and its navigation, WithMany names the inverse collection or has
            // none, and OnDelete sets the database rule: Cascade removes dependants together with
            // the principal, while Restrict makes the delete fail while dependants exist.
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

            // Deleting a Dialect removes its datasources and, through the DynamicProbe rule below,
            // their dynamic probes as well.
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

            // These four optional user links set no delete rule, so the database does not cascade.
            // Deleting a user that an issue still refers to fails, unless EF Core is tracking the
            // issue and sets the key to null. Four cascading links from Users into Issues would
            // give SQL Server several cascade paths into one table, which it refuses.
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

            // Both required links cascade, so deleting either the issue or the creating user
            // removes the history items.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.User", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue")
                        .WithMany("HistoryItems")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue")
                        .WithMany("TestResults")
                        .HasForeignKey("IssueId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting a TestResult already cascades to its defects, so cascades from both
                    // of them into IssueTestResults would give SQL Server two paths into the
                    // table, which it refuses. With Restrict, a test result or defect that is
                    // still linked to an issue cannot be deleted until the IssueTestResult rows
                    // are gone, for example by deleting the issue.
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultDefect", "TestResultDefect")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultDefectId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("Issues")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Deleting a Method removes its translations. Deleting a Language removes its
            // translations for both methods (here) and units (below).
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

            // Deleting a Test already reaches ProbeValues through its TestResults, so a second
            // cascade through Probes would give SQL Server two paths into this table. With
            // Restrict, a probe that values still refer to cannot be deleted directly.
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

            // Deleting an Instance removes its quotas, which in turn remove their transactions.
            // Deleting a Unit does the same for the quotas in that unit.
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

            // Both lookups cascade: removing a RunScope or a RunType deletes its runs and, through
            // them, their test results and everything below those.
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

            // Deleting either a suite or a test removes only the membership row, never the other
            // side.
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

            // Because of this cascade, deleting a Method reaches far: Method to Tests, then to
            // their Probes, Parameters, Rules, SuiteTests and TestResults, and on to the
            // dependants of those.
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

            // TestResult cascades from Run, Status and Test, so it is deleted with any one of
            // them, and its own dependants follow.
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

            // TestResult already cascades to TestRuleResult, so a second cascade from there into
            // defects would be refused by SQL Server. With Restrict, deleting a single
            // TestRuleResult fails while defects still reference it.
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

            // Defect stats follow the same pair of rules: they cascade with their TestResult and
            // block the delete of a TestRuleResult they reference.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestResultId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // An optional link with no delete rule, which behaves as described at
            // TestResultParameterValue.TestResultId.
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

            // BoundToProbe is optional and cascades nothing, so a probe that a rule is bound to
            // cannot be deleted, unless EF Core is tracking the rule and clears its key. The Test
            // link below cascades as usual.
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

            // With Restrict toward TestRule, TestRuleResults are reached by a single cascade path
            // from Test, through TestResults. A rule that has results cannot be deleted until
            // those results are gone.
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

            // The Identity entities have no navigation properties, so HasOne names only the
            // principal type. Every link cascades, so deleting a role or a user removes its
            // claims, logins, role links and tokens.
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
