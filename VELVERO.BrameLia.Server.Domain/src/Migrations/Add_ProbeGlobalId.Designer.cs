using VELVERO.BrameLia.Server.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    [DbContext(typeof(DomainContext))]
    [Migration("20211007160349_Add_ProbeGlobalId")]
    public class Add_ProbeGlobalId
        : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            MigrationBuilder migrationBuilder1 = migrationBuilder;
            string name = "GlobalId";
            string table = "Probes";
            int? nullable = new int?(100);
            migrationBuilder1.AddColumn<string>(name: name, table: table, maxLength: nullable, schema: "dbo", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.DropColumn("GlobalId", "Probes", "dbo");

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.1.1-rtm-30846");
            modelBuilder.HasAnnotation("Relational:MaxIdentifierLength", 128);
            modelBuilder.HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Alert", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("AlertId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int?>("AlertTemplateId");
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<bool>("IsActive");
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("AlertId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Alerts", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("AlertHandlerId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int>("AlertId");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("ConfigurationXmlString"), "Configuration"), "xml");
                b.Property<string>("HandlerType").IsRequired().HasMaxLength(200);
                b.HasKey("AlertHandlerId");
                b.HasIndex("AlertId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "AlertHandlers", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("AlertTriggerId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int>("AlertId");
                b.Property<string>("EventScopes").HasMaxLength(100);
                b.Property<string>("Events").HasMaxLength(100);
                b.Property<bool>("IsCustomized");
                b.Property<string>("Script");
                b.Property<string>("Status").HasMaxLength(100);
                b.Property<string>("Suites").HasMaxLength(500);
                b.Property<string>("Tags").HasMaxLength(500);
                b.Property<string>("Tests").HasMaxLength(500);
                b.HasKey("AlertTriggerId");
                b.HasIndex("AlertId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "AlertTriggers", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("DatasourceId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                RelationalPropertyBuilderExtensions.HasColumnType<string>(RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("ConfigurationXmlString"), "ConfigurationXml"), "xml");
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("ConnectionString"), "ConnectionString");
                b.Property<byte[]>("ConnectionStringEncrypted");
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<int>("DialectId");
                b.Property<string>("GlobalId").HasMaxLength(100);
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("TypeString").IsRequired(), "Type").HasMaxLength(100);
                b.HasKey("DatasourceId");
                b.HasIndex("DialectId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Datasources", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Dialect", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("DialectId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("DialectId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Dialects", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ProbeId");
                b.Property<string>("Column").HasMaxLength(1000);
                b.Property<int>("DatasourceId");
                b.Property<DateTime?>("DeletedAt");
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("ExtractionString").IsRequired(), "Extraction").HasMaxLength(100);
                b.Property<string>("Filter").HasMaxLength(1000);
                b.Property<string>("Function").HasMaxLength(1000);
                b.Property<string>("IdentityColumn").HasMaxLength(1000);
                b.Property<bool>("IsDeleted");
                b.Property<string>("Query").IsRequired();
                b.Property<int>("QueryTimeout");
                b.HasKey("ProbeId");
                b.HasIndex("DatasourceId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Probes_Dynamic", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Instance", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("InstanceId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("DisplayName").HasMaxLength(100);
                b.Property<string>("EmailSenderAddress").HasMaxLength(200);
                b.Property<string>("EmailSenderName").HasMaxLength(200);
                b.Property<string>("FrontendUrl").IsRequired().HasMaxLength(100);
                b.Property<string>("HeaderBgColor").HasMaxLength(25);
                b.Property<bool>("SmtpAuthenticate");
                b.Property<string>("SmtpHost").HasMaxLength(200);
                RelationalPropertyBuilderExtensions.HasColumnName<byte[]>(b.Property<byte[]>("SmtpPasswordEncrypted"), "SmtpPassword").HasMaxLength(500);
                b.Property<int>("SmtpPort");
                b.Property<bool>("SmtpSSL");
                RelationalPropertyBuilderExtensions.HasColumnName<byte[]>(b.Property<byte[]>("SmtpUsernameEncrypted"), "SmtpUsername").HasMaxLength(500);
                b.HasKey("InstanceId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Instances", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("InstanceParameterId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int>("InstanceId");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("TypeString").IsRequired(), "Type").HasMaxLength(100);
                b.Property<string>("ValueJson").IsRequired();
                b.HasKey("InstanceParameterId");
                b.HasIndex("InstanceId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "InstanceParameters");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("IssueId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("AssignedToUserId");
                b.Property<DateTime>("CreatedAt");
                b.Property<string>("CreatedByUserId");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("DeletedByUserId");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description").IsRequired(), "nvarchar(MAX)");
                b.Property<string>("Identifier").IsRequired().HasMaxLength(200);
                b.Property<string>("OwnedByUserId");
                RelationalPropertyBuilderExtensions.HasDefaultValue<int>(b.Property<int>("Priority").ValueGeneratedOnAdd(), (object)30);
                b.Property<byte[]>("RowVersion").IsConcurrencyToken().ValueGeneratedOnAddOrUpdate();
                b.Property<int>("Status");
                b.Property<string>("Title").IsRequired().HasMaxLength(200);
                b.HasKey("IssueId");
                b.HasIndex("AssignedToUserId");
                b.HasIndex("CreatedByUserId");
                b.HasIndex("DeletedByUserId");
                b.HasIndex("OwnedByUserId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Issues", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("IssueHistoryItemId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Action").IsRequired();
                b.Property<DateTime>("CreatedAt");
                b.Property<string>("CreatedByUserId").IsRequired();
                b.Property<string>("Field");
                b.Property<long>("IssueId");
                b.Property<Guid>("ItemGroup");
                b.Property<bool?>("OldValueBoolean");
                b.Property<DateTime?>("OldValueDateTime");
                b.Property<string>("OldValueFormatted");
                b.Property<decimal?>("OldValueNumeric");
                b.Property<string>("OldValueString");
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
                RelationalEntityTypeBuilderExtensions.ToTable(b, "IssueHistoryItems", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("IssueTestResultId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<DateTime>("CreatedAt");
                b.Property<long>("IssueId");
                b.Property<long?>("TestResultDefectId");
                b.Property<long>("TestResultId");
                b.HasKey("IssueTestResultId");
                b.HasIndex("IssueId");
                b.HasIndex("TestResultDefectId");
                b.HasIndex("TestResultId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "IssueTestResults", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Language", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("LanguageId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Code").HasMaxLength(8);
                b.Property<string>("Name").HasMaxLength(100);
                b.HasKey("LanguageId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Languages", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Method", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<Guid>("MethodId").ValueGeneratedOnAdd();
                b.Property<string>("Implementation").IsRequired().HasMaxLength(500);
                b.Property<int>("Sort");
                b.Property<string>("UniqueName").IsRequired().HasMaxLength(100);
                b.HasKey("MethodId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Methods", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<Guid>("EntityKey");
                b.Property<int>("LanguageId");
                b.Property<string>("Description").IsRequired().HasMaxLength(2000);
                b.Property<string>("Help").HasMaxLength(100);
                b.Property<string>("Icon").HasMaxLength(100);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("EntityKey", "LanguageId");
                b.HasIndex("LanguageId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "MethodsTx", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("PackageId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Categories").IsRequired().HasMaxLength(250);
                b.Property<string>("GlobalId").IsRequired().HasMaxLength(100);
                b.Property<byte[]>("PackageData").IsRequired();
                b.Property<Guid>("PublisherId");
                b.Property<string>("Version").IsRequired().HasMaxLength(25);
                b.HasKey("PackageId");
                b.HasIndex("PublisherId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Packages", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("EntityKey");
                b.Property<int>("LanguageId");
                b.Property<string>("Description").IsRequired().HasMaxLength(2000);
                b.Property<string>("HelpUrl").HasMaxLength(250);
                b.Property<string>("Icon");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("EntityKey", "LanguageId");
                b.HasIndex("LanguageId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "PackagesTx", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterList", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ParameterListId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Code").IsRequired().HasMaxLength(100);
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").HasMaxLength(500);
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("ParameterListId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ParameterLists", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ParameterListFieldId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                RelationalPropertyBuilderExtensions.HasDefaultValue<string>(b.Property<string>("AllowedValues").IsRequired().ValueGeneratedOnAdd(), (object)"");
                b.Property<string>("DataType").IsRequired().HasMaxLength(100);
                b.Property<string>("Description").HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<int>("ParameterListId");
                b.Property<int>("Sort");
                b.HasKey("ParameterListFieldId");
                b.HasIndex("ParameterListId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ParameterListFields", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("ParameterListItemId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("DataJson").IsRequired();
                b.Property<DateTime?>("DeletedAt");
                b.Property<bool>("IsActive");
                b.Property<bool>("IsDeleted");
                b.Property<int>("ParameterListId");
                b.Property<int>("Sort");
                b.HasKey("ParameterListItemId");
                b.HasIndex("ParameterListId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ParameterListItems", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ProbeId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("GlobalId").HasMaxLength(100);
                RelationalPropertyBuilderExtensions.HasDefaultValue<bool>(b.Property<bool>("IsActive").ValueGeneratedOnAdd(), (object)true);
                b.Property<bool>("IsDeleted");
                RelationalPropertyBuilderExtensions.HasDefaultValue<string>(b.Property<string>("Name").IsRequired().ValueGeneratedOnAdd().HasMaxLength(100), (object)"");
                b.Property<int>("Number");
                b.Property<int>("TestId");
                b.Property<string>("Type").IsRequired().HasMaxLength(100);
                b.HasKey("ProbeId");
                b.HasIndex("TestId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Probes", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("ProbeValueId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<double?>("CacheDuration");
                b.Property<double?>("ConvertDuration");
                b.Property<DateTime>("CreatedAt");
                b.Property<double?>("Duration");
                b.Property<string>("Exception");
                b.Property<double?>("OtherDuration");
                b.Property<int>("ProbeId");
                b.Property<string>("Query");
                b.Property<double?>("ReadDuration");
                RelationalPropertyBuilderExtensions.HasColumnName<int>(b.Property<int>("StatusId"), "ProbeValueStatusId");
                b.Property<long>("TestResultId");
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
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ProbeValues", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ProbeValueStatusId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("ProbeValueStatusId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ProbeValueStatus", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Publisher", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<Guid>("PublisherId").ValueGeneratedOnAdd();
                b.Property<string>("LogoImage").HasMaxLength(250);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<string>("Url").HasMaxLength(250);
                b.HasKey("PublisherId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Publishers", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", (Action<EntityTypeBuilder>)(b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("Id").ValueGeneratedOnAdd(), "RoleId");
                b.Property<string>("ConcurrencyStamp").IsConcurrencyToken().HasMaxLength(50);
                b.Property<string>("Description").HasMaxLength(500);
                b.Property<string>("Name").HasMaxLength(256);
                b.Property<string>("NormalizedName").HasMaxLength(256);
                RelationalPropertyBuilderExtensions.HasDefaultValue<int>(b.Property<int>("RoleType").ValueGeneratedOnAdd(), (object)0);
                b.HasKey("Id");
                RelationalIndexBuilderExtensions.HasFilter(RelationalIndexBuilderExtensions.HasName(b.HasIndex("NormalizedName")
                    .IsUnique(), "RoleNameIndex"), "[NormalizedName] IS NOT NULL");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Roles", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("RunId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<DateTime?>("FinishedAt");
                RelationalPropertyBuilderExtensions.HasDefaultValue<int>(RelationalPropertyBuilderExtensions.HasColumnName<int>(b.Property<int>("RunScopeId")
                    .ValueGeneratedOnAdd(), "RunScopeId"), (object)0);
                b.Property<int?>("RunScopeIdentifier");
                b.Property<int>("RunTypeId");
                b.Property<DateTime>("StartedAt");
                b.HasKey("RunId");
                b.HasIndex("RunScopeId");
                b.HasIndex("RunTypeId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Runs", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunScope", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("RunScopeId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("RunScopeId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "RunScopes", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.RunType", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("RunTypeId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("RunTypeId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "RunTypes", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ScriptMethod", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ScriptMethodId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Body").IsRequired();
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").HasMaxLength(500);
                b.Property<string>("GlobalId").HasMaxLength(100);
                b.Property<string>("Imports");
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("ScriptMethodId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ScriptMethods", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Snippet", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("SnippetId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Body");
                b.Property<string>("Code").IsRequired().HasMaxLength(100);
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description");
                b.Property<string>("GlobalId").HasMaxLength(100);
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("SnippetId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Snippets", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.StaticProbe", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ProbeId");
                b.Property<DateTime?>("DeletedAt");
                b.Property<bool>("IsDeleted");
                b.Property<bool?>("ValueBoolean");
                b.Property<DateTime?>("ValueDateTime");
                b.Property<decimal?>("ValueNumeric");
                b.Property<string>("ValueString");
                b.HasKey("ProbeId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Probes_Static", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Suite", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("SuiteId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("ControlScript");
                b.Property<DateTime>("CreatedAt");
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("SuiteId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Suites", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("SuiteSchedulingId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("CronExpression").HasMaxLength(500);
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<bool>("IsActive");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<int>("SuiteId");
                b.Property<string>("TimeZoneIanaId").HasMaxLength(50);
                b.Property<string>("TimeZoneWindowsId").HasMaxLength(50);
                b.HasKey("SuiteSchedulingId");
                b.HasIndex("SuiteId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "SuiteSchedulings", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("TestId");
                b.Property<int>("SuiteId");
                b.HasKey("TestId", "SuiteId");
                b.HasIndex("SuiteId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "SuiteTests", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("TestId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("ControlScript");
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("GlobalId").HasMaxLength(100);
                b.Property<bool>("IsActive");
                b.Property<bool>("IsDeleted");
                RelationalPropertyBuilderExtensions.HasDefaultValue<string>(RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("IssueProcessingString")
                    .IsRequired()
                    .ValueGeneratedOnAdd(), "IssueProcessing").HasMaxLength(100), (object)"DISABLED");
                b.Property<Guid>("MethodId");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<string>("Status");
                b.Property<string>("Tags");
                b.HasKey("TestId");
                b.HasIndex("MethodId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Tests", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("ParameterId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<Guid>("MethodParameterId");
                b.Property<int>("TestId");
                RelationalPropertyBuilderExtensions.HasColumnType<decimal?>(b.Property<decimal?>("ValueNumeric"), "decimal(18, 6)");
                b.Property<string>("ValueString");
                b.HasKey("ParameterId");
                b.HasIndex("TestId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Parameters", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("TestResultId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Comment");
                b.Property<DateTime>("CreatedAt");
                b.Property<string>("Exception");
                b.Property<int>("ExecutionSequence");
                b.Property<string>("Message").HasMaxLength(1000);
                b.Property<int?>("MessageId");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("PayloadXmlString"), "PayloadXml"), "xml");
                b.Property<long>("RunId");
                RelationalPropertyBuilderExtensions.HasColumnName<int>(b.Property<int>("StatusId"), "TestResultStatusId");
                b.Property<int>("TestId");
                b.HasKey("TestResultId");
                b.HasIndex("RunId");
                b.HasIndex("StatusId");
                b.HasIndex("TestId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestResults", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("TestResultDefectId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int?>("Code");
                b.Property<string>("DetailsJson");
                b.Property<string>("Key").HasMaxLength(2000);
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("LocationString").IsRequired(), "Location").HasMaxLength(4000);
                b.Property<string>("Message").HasMaxLength(1000);
                b.Property<string>("PayloadJson");
                b.Property<long?>("ProbeValueId");
                b.Property<long>("TestResultId");
                b.Property<long?>("TestRuleResultId");
                b.HasKey("TestResultDefectId");
                b.HasIndex("TestResultId");
                b.HasIndex("TestRuleResultId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestResultDefects", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("TestResultDefectStatsId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int?>("Code");
                b.Property<long?>("ProbeValueId");
                b.Property<int>("Stored");
                b.Property<long>("TestResultId");
                b.Property<long?>("TestRuleResultId");
                b.Property<int>("Total");
                b.HasKey("TestResultDefectStatsId");
                b.HasIndex("TestResultId");
                b.HasIndex("TestRuleResultId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestResultDefectStats", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("TestResultParameterValueId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<long?>("TestResultId");
                b.Property<long?>("ValueInteger");
                b.Property<decimal?>("ValueNumeric");
                b.Property<string>("ValueString");
                b.HasKey("TestResultParameterValueId");
                b.HasIndex("TestResultId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestResultParameterValues", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultStatus", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("TestResultStatusId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Description").IsRequired().HasMaxLength(500);
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.HasKey("TestResultStatusId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestResultStatus", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("TestRuleId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<int?>("BoundToProbeId");
                b.Property<DateTime>("CreatedAt");
                b.Property<DateTime?>("DeletedAt");
                b.Property<string>("Description").IsRequired().HasMaxLength(2000);
                RelationalPropertyBuilderExtensions.HasColumnType<decimal>(b.Property<decimal>("FaultTolerance"), "decimal(18, 6)");
                b.Property<int>("FaultToleranceType");
                b.Property<bool>("IsActive");
                b.Property<bool>("IsDeleted");
                b.Property<string>("Name").IsRequired().HasMaxLength(100);
                b.Property<string>("Script");
                b.Property<int>("TestId");
                b.HasKey("TestRuleId");
                b.HasIndex("BoundToProbeId");
                b.HasIndex("TestId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestRules", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<long>("TestRuleResultId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<DateTime>("CreatedAt");
                b.Property<long>("Failures");
                RelationalPropertyBuilderExtensions.HasColumnType<decimal>(b.Property<decimal>("FaultTolerance"), "decimal(18, 6)");
                b.Property<int>("FaultToleranceType");
                b.Property<long>("Processed");
                b.Property<int>("Status");
                b.Property<long>("Succeeded");
                RelationalPropertyBuilderExtensions.HasColumnType<decimal>(b.Property<decimal>("Successrate"), "decimal(18, 6)");
                b.Property<long>("TestResultId");
                b.Property<int>("TestRuleId");
                b.HasKey("TestRuleResultId");
                b.HasIndex("TestResultId");
                b.HasIndex("TestRuleId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TestRuleResults", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Unit", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<short>("UnitId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Code").IsRequired().HasMaxLength(50);
                b.Property<string>("GroupCode").IsRequired().HasMaxLength(50);
                b.Property<int>("Sort");
                b.HasKey("UnitId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Units", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<short>("EntityKey");
                b.Property<int>("LanguageId");
                b.Property<string>("NamePlural").IsRequired().HasMaxLength(100);
                b.Property<string>("NameSingular").IsRequired().HasMaxLength(100);
                b.HasKey("EntityKey", "LanguageId");
                b.HasIndex("LanguageId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UnitsTx", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.User", (Action<EntityTypeBuilder>)(b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnName<string>(b.Property<string>("Id")
                .ValueGeneratedOnAdd(), "UserId");
                b.Property<int>("AccessFailedCount");
                b.Property<string>("ConcurrencyStamp").IsConcurrencyToken().HasMaxLength(50);
                b.Property<string>("Email").HasMaxLength(200);
                b.Property<bool>("EmailConfirmed");
                b.Property<string>("Firstname").HasMaxLength(200);
                b.Property<string>("Fullname").HasMaxLength(400);
                b.Property<string>("ImportId").HasMaxLength(200);
                b.Property<string>("ImportSource").HasMaxLength(500);
                RelationalPropertyBuilderExtensions.HasDefaultValue<bool>(b.Property<bool>("IsEnabled").ValueGeneratedOnAdd(), (object)true);
                b.Property<string>("Lastname").HasMaxLength(200);
                b.Property<bool>("LockoutEnabled");
                b.Property<DateTimeOffset?>("LockoutEnd");
                b.Property<string>("NormalizedEmail").HasMaxLength(256);
                b.Property<string>("NormalizedUserName").HasMaxLength(256);
                b.Property<string>("PasswordHash").HasMaxLength(100);
                b.Property<string>("PhoneNumber").HasMaxLength(50);
                b.Property<bool>("PhoneNumberConfirmed");
                b.Property<string>("SecurityStamp").HasMaxLength(256);
                b.Property<bool>("TwoFactorEnabled");
                b.Property<string>("UserName").HasMaxLength(100);
                b.HasKey("Id");
                RelationalIndexBuilderExtensions.HasName(b.HasIndex("NormalizedEmail"), "EmailIndex");
                RelationalIndexBuilderExtensions.HasFilter(RelationalIndexBuilderExtensions.HasName(b.HasIndex("NormalizedUserName")
                .IsUnique(), "UserNameIndex"), "[NormalizedUserName] IS NOT NULL");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "Users", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UserSetting", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<int>("UserSettingId").ValueGeneratedOnAdd().HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("Key").IsRequired().HasMaxLength(200);
                b.Property<string>("UserId").IsRequired().HasMaxLength(450);
                b.Property<string>("Value").HasMaxLength(2000);
                b.HasKey("UserSettingId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserSettings", "dbo");
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", (Action<EntityTypeBuilder>)(b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnName<int>(b.Property<int>("Id")
                .ValueGeneratedOnAdd(), "RoleClaimId").HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("ClaimType").HasMaxLength(450);
                b.Property<string>("ClaimValue").HasMaxLength(2000);
                b.Property<string>("RoleId").IsRequired();
                b.HasKey("Id");
                b.HasIndex("RoleId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "RoleClaims", "dbo");
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", (Action<EntityTypeBuilder>)(b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnName<int>(b.Property<int>("Id")
                .ValueGeneratedOnAdd(), "UserClaimId").HasAnnotation("SqlServer:ValueGenerationStrategy", (object)SqlServerValueGenerationStrategy.IdentityColumn);
                b.Property<string>("ClaimType").HasMaxLength(450);
                b.Property<string>("ClaimValue").HasMaxLength(2000);
                b.Property<string>("UserId").IsRequired();
                b.HasKey("Id");
                b.HasIndex("UserId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserClaims", "dbo");
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<string>("LoginProvider");
                b.Property<string>("ProviderKey");
                b.Property<string>("ProviderDisplayName").HasMaxLength(450);
                b.Property<string>("UserId").IsRequired();
                b.HasKey("LoginProvider", "ProviderKey");
                b.HasIndex("UserId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserLogins", "dbo");
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<string>("UserId");
                b.Property<string>("RoleId");
                b.HasKey("UserId", "RoleId");
                b.HasIndex("RoleId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserRoles", "dbo");
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.Property<string>("UserId");
                b.Property<string>("LoginProvider");
                b.Property<string>("Name");
                b.Property<string>("Value").HasMaxLength(2000);
                b.HasKey("UserId", "LoginProvider", "Name");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserTokens", "dbo");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertHandler", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Alert", "Alert").WithMany("Handlers").HasForeignKey("AlertId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.AlertTrigger", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Alert", "Alert").WithMany("Triggers").HasForeignKey("AlertId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Datasource", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Dialect", "Dialect").WithMany().HasForeignKey("DialectId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.DynamicProbe", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Datasource", "Datasource").WithMany().HasForeignKey("DatasourceId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.InstanceParameter", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Instance", "Instance").WithMany().HasForeignKey("InstanceId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.User", "AssignedToUser").WithMany().HasForeignKey("AssignedToUserId");
                b.HasOne("VELVERO.BrameLia.Server.Domain.User", "CreatedByUser").WithMany().HasForeignKey("CreatedByUserId");
                b.HasOne("VELVERO.BrameLia.Server.Domain.User", "DeletedByUser").WithMany().HasForeignKey("DeletedByUserId");
                b.HasOne("VELVERO.BrameLia.Server.Domain.User", "OwnedByUser").WithMany().HasForeignKey("OwnedByUserId");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueHistoryItem", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.User", "CreatedByUser").WithMany().HasForeignKey("CreatedByUserId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue").WithMany("HistoryItems").HasForeignKey("IssueId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.IssueTestResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Issue", "Issue").WithMany("TestResults").HasForeignKey("IssueId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultDefect", "TestResultDefect").WithMany("Issues").HasForeignKey("TestResultDefectId")
                .OnDelete(DeleteBehavior.Restrict);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("Issues").HasForeignKey("TestResultId").OnDelete(DeleteBehavior
                .Restrict);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.MethodTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Entity").WithMany("Translations").HasForeignKey("EntityKey").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language").WithMany().HasForeignKey("LanguageId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Package", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Publisher", "Publisher").WithMany().HasForeignKey("PublisherId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.PackageTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Package", "Entity").WithMany("Translations").HasForeignKey("EntityKey").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language").WithMany().HasForeignKey("LanguageId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListField", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList", "ParameterList").WithMany("Fields").HasForeignKey("ParameterListId").OnDelete
                (DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ParameterListItem", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.ParameterList", "ParameterList").WithMany("Items").HasForeignKey("ParameterListId").OnDelete
                (DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Probe", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test").WithMany().HasForeignKey("TestId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.ProbeValue", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "Probe").WithMany("Values").HasForeignKey("ProbeId").OnDelete(DeleteBehavior.Restrict);
                b.HasOne("VELVERO.BrameLia.Server.Domain.ProbeValueStatus", "Status").WithMany().HasForeignKey("StatusId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("ProbeValues").HasForeignKey("TestResultId")
                .OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Run", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.RunScope", "RunScope").WithMany().HasForeignKey("RunScopeId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.RunType", "RunType").WithMany().HasForeignKey("RunTypeId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteScheduling", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Suite", "Suite").WithMany("Schedulings").HasForeignKey("SuiteId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.SuiteTest", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Suite", "Suite").WithMany("Tests").HasForeignKey("SuiteId").OnDelete(DeleteBehavior.
                Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test").WithMany("Suites").HasForeignKey("TestId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Test", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Method", "Method").WithMany().HasForeignKey("MethodId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestParameter", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test").WithMany("Parameters").HasForeignKey("TestId").OnDelete(DeleteBehavior.
                Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Run", "Run").WithMany("TestResults").HasForeignKey("RunId").OnDelete(DeleteBehavior.Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResultStatus", "Status").WithMany().HasForeignKey("StatusId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test").WithMany().HasForeignKey("TestId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("Defects").HasForeignKey("TestResultId").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult").WithMany("Defects").HasForeignKey("TestRuleResultId")
                .OnDelete(DeleteBehavior.Restrict);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefectStats", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("DefectStats").HasForeignKey("TestResultId").OnDelete
                (DeleteBehavior.Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult").WithMany("DefectStats").HasForeignKey("TestRuleResultId")
                .OnDelete(DeleteBehavior.Restrict);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("ParameterValues").HasForeignKey("TestResultId");
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRule", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Probe", "BoundToProbe").WithMany().HasForeignKey("BoundToProbeId");
                b.HasOne("VELVERO.BrameLia.Server.Domain.Test", "Test").WithMany("Rules").HasForeignKey("TestId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestRuleResult", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult").WithMany("RuleResults").HasForeignKey("TestResultId").OnDelete
                (DeleteBehavior.Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.TestRule", "TestRule").WithMany("Results").HasForeignKey("TestRuleId").OnDelete(DeleteBehavior
                .Restrict);
            }));
            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.UnitTranslation", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Unit", "Entity").WithMany("Translations").HasForeignKey("EntityKey").OnDelete(DeleteBehavior
                .Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.Language", "Language").WithMany().HasForeignKey("LanguageId").OnDelete(DeleteBehavior
                .Cascade);
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.User").WithMany().HasForeignKey("UserId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.User").WithMany().HasForeignKey("UserId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.Role").WithMany().HasForeignKey("RoleId").OnDelete(DeleteBehavior.Cascade);
                b.HasOne("VELVERO.BrameLia.Server.Domain.User").WithMany().HasForeignKey("UserId").OnDelete(DeleteBehavior.Cascade);
            }));
            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", (Action<EntityTypeBuilder>)(b =>
            {
                b.HasOne("VELVERO.BrameLia.Server.Domain.User").WithMany().HasForeignKey("UserId").OnDelete(DeleteBehavior.Cascade);
            }));
        }
    }
}
