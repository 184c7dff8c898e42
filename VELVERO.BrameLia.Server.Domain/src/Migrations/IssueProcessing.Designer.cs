using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Domain.Migrations
{
    [DbContext(typeof(DomainContext))]
    [Migration("20200218145554_IssueProcessing")]
    partial class IssueProcessing
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125")
                .HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn);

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

                    b.Property<int>("DialectId");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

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
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("DialectId");

                    b.ToTable("Dialects","dbo");
                });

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

                    b.ToTable("InstanceParameters");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Issue", b =>
                {
                    b.Property<long>("IssueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AssignedToUserId");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<string>("CreatedByUserId");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("DeletedByUserId");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(MAX)");

                    b.Property<string>("Identifier")
                        .IsRequired()
                        .HasMaxLength(200);

                    b.Property<string>("OwnedByUserId");

                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate();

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

                    b.ToTable("IssueHistoryItems","dbo");
                });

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
                        .HasDefaultValue("")
                        .HasMaxLength(100);

                    b.Property<int>("Number");

                    b.Property<int>("TestId");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("ProbeId");

                    b.HasIndex("TestId");

                    b.ToTable("Probes","dbo");
                });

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

                    b.Property<int>("StatusId")
                        .HasColumnName("ProbeValueStatusId");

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

                    b.Property<short>("UnitId");

                    b.HasKey("QuotaId");

                    b.HasIndex("InstanceId");

                    b.HasIndex("UnitId");

                    b.ToTable("Quotas","dbo");
                });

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

                    b.Property<int>("Type");

                    b.Property<decimal>("UnitValue");

                    b.HasKey("QuotaTransactionId");

                    b.HasIndex("QuotaId");

                    b.ToTable("QuotaTransactions","dbo");

                    b.HasDiscriminator<string>("QuotaTransactionType").HasValue("QuotaTransaction");
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.Role", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnName("RoleId")
                        .ValueGeneratedOnAdd();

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

                    b.Property<int>("RunScopeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("RunScopeId")
                        .HasDefaultValue(0);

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
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ControlScript");

                    b.Property<DateTime>("CreatedAt");

                    b.Property<DateTime?>("DeletedAt");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500);

                    b.Property<bool>("IsActive");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("IssueProcessingString")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnName("IssueProcessing")
                        .HasDefaultValue("DISABLED")
                        .HasMaxLength(100);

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

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultDefect", b =>
                {
                    b.Property<long>("TestResultDefectId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("Code");

                    b.Property<string>("DetailsJson");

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
                    b.Property<string>("Id")
                        .HasColumnName("UserId")
                        .ValueGeneratedOnAdd();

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

                    b.HasIndex("NormalizedEmail")
                        .HasName("EmailIndex");

                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasName("UserNameIndex")
                        .HasFilter("[NormalizedUserName] IS NOT NULL");

                    b.ToTable("Users","dbo");
                });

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

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnName("RoleClaimId")
                        .ValueGeneratedOnAdd();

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
                        .HasColumnName("UserClaimId")
                        .ValueGeneratedOnAdd();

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
                    b.Property<string>("UserId");

                    b.Property<string>("RoleId");

                    b.HasKey("UserId", "RoleId");

                    b.HasIndex("RoleId");

                    b.ToTable("UserRoles","dbo");
                });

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

                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestRuleResult", "TestRuleResult")
                        .WithMany("DefectStats")
                        .HasForeignKey("TestRuleResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("VELVERO.BrameLia.Server.Domain.TestResultParameterValue", b =>
                {
                    b.HasOne("VELVERO.BrameLia.Server.Domain.TestResult", "TestResult")
                        .WithMany("ParameterValues")
                        .HasForeignKey("TestResultId");
                });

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
